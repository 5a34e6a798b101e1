/*
 * Wraps the Windows mpr.dll WNet functions to open and close a connection to a UNC share with
 * given credentials. ConnectShare reports only success, meaning a return code of 0 (NO_ERROR); any
 * error code is discarded.
 */
using System.Runtime.InteropServices;

namespace LanShareScanner
{
    public static class Win32Net
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        /// <summary>
        /// The field order and Unicode strings must match the native NETRESOURCE layout for
        /// marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        public static bool ConnectShare(string uncPath, string username, string password)
        {
            // dwType 1 is RESOURCETYPE_DISK. With no lpLocalName, no drive letter is mapped.
            var nr = new NETRESOURCE { dwType = 1, lpRemoteName = uncPath };
            // The native signature takes the password before the user name. Flags 0 means the
            // connection is not remembered in the user profile.
            int ret = WNetAddConnection2(ref nr, password, username, 0);
            return ret == 0;
        }

        public static void DisconnectShare(string uncPath)
        {
            // fForce true closes the connection even when files are open. The return code is
            // ignored.
            WNetCancelConnection2(uncPath, 0, true);
        }
    }
}
