using System;
using System.Runtime.InteropServices;

namespace Renrebex.Studio
{
    public enum LefLicenseType
    {
        localAppData = 0x0,
        allUsersProfile
    }

    /// <summary>
    /// Field order and sizes fix the native layout, so they must not be reordered.
    /// </summary>
    public struct tagAttribute
    {
        /// <summary>
        /// Inline 1024-character buffers; longer strings are truncated when marshalled.
        /// </summary>
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 1024 )]
        public string name;
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 1024 )]
        public string value;
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 1024 )]
        public string start;
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 1024 )]
        public string end;
        public IntPtr next;
    }
}
