using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyviNo.Network
{
    /// <summary>
    /// Connects a UNC share with the given credentials through mpr.dll (Windows only).
    /// </summary>
    public class NetworkConnection
    {
        #region Native

        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int Scope = 2;           // RESOURCE_GLOBALNET
            public int ResourceType = 1;    // RESOURCETYPE_DISK
            public int DisplayType = 3;     // RESOURCEDISPLAYTYPE_SHARE
            public int Usage = 0;
            public string LocalName = null;
            public string RemoteName;
            public string Comment = null;
            public string Provider = null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        #endregion

        #region Constructor

        /// <summary>
        /// Throws Win32Exception with the error code when the share cannot be connected.
        /// </summary>
        public NetworkConnection(string networkName, string userName, string password)
        {
            int result = WNetAddConnection2(new NetResource { RemoteName = networkName }, password, userName, 0);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        #endregion
    }
}
