/*
 * Declares P/Invoke signatures for three msi.dll functions, together with the enum values used
 * with them. CharSet.Auto selects the Unicode entry points, and each length is passed by ref so
 * that the call can report the buffer size it wrote or needed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ObroVik.IE.Bootstrapper
{
    public enum MsiError : uint
    {
        NoError = 0
    }

    public enum MsiInstallState
    {
        Unknown = -1
    }

    public enum MsiContext : uint
    {
        All = 7
    }

    public static class MsiInterop
    {
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiError MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref UInt32 len);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiInstallState MsiLocateComponent(string component, StringBuilder pathBuf, ref UInt32 len);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiError MsiEnumProductsEx(string productCode, string userSid, UInt32 context, UInt32 index, IntPtr installedProductCode, IntPtr installedContext, StringBuilder sid, ref UInt32 sidLen);
    }
}
