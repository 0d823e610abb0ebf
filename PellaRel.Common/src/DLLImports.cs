/*
 * Declares the shell32 and user32 icon calls plus the SHFILEINFO structure that SHGetFileInfo
 * fills in.
 */
using System;
using System.Runtime.InteropServices;

namespace PellaRel.DLLImports
{
    /// <summary>
    /// Windows shell32 calls used by ImageUtils.
    /// </summary>
    public static class Shell32
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        /// <summary>
        /// cbFileInfo takes Marshal.SizeOf of SHFILEINFO.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }

    /// <summary>
    /// Windows user32 calls used by ImageUtils.
    /// </summary>
    public static class User32
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error explain a false result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }

    /// <summary>
    /// Field order, CharSet and the fixed string sizes must match the native structure, or
    /// marshaling reads the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        /// <summary>
        /// Each handle returned here must be freed with DestroyIcon.
        /// </summary>
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
