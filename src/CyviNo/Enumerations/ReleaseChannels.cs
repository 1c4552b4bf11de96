/*
 * Release channels for builds, each with a display name in its Description attribute.
 */
using System.ComponentModel;

namespace CyviNo.Enumerations
{
    public enum ReleaseChannels
    {
        [Description("Development")] Development,
        [Description("Beta")] Beta,
        [Description("Stable")] Stable
    }
}
