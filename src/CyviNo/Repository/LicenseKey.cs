using System;

namespace CyviNo.Repository
{
    /// <summary>
    /// A product licence key and the date it expires. The key's format is in none of the files,
    /// so no key is accepted: the constructor always throws, and nothing counts as licensed.
    /// </summary>
    public class LicenseKey
    {
        public DateTime ExpirationDate { get; private set; }

        public LicenseKey(string key)
        {
            throw new ArgumentException("The licence key is not valid.", "key");
        }
    }
}
