/*
 * Service that builds a URL string from a Uri and a license key.
 */
using System;

namespace CyviNo.Network
{
    public interface IUpdaterService
    {
        string PreSignURL(Uri url, string licenseKey);
    }
}
