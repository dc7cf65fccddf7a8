/*
 * Resolves a path or shell name to an item ID list, asks the shell for that item's large icon
 * handle, and turns the handle into a frozen WPF bitmap. Each native resource is released in its
 * own finally block, innermost first: the icon handle with DestroyIcon, then the ID list with
 * FreeCoTaskMem. The outer catch turns any exception into null.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinNotch.Modules.Launcher
{
    /// <summary>
    /// Shell icon (32 px) of a path or a shell name such as shell:AppsFolder\AUMID. Runs on any
    /// thread: the bitmap is frozen, and every failure gives null.
    /// </summary>
    public static class ShellIcon
    {
        /// <summary>
        /// Flags for SHGetFileInfo: treat the first argument as an ID list, return an icon handle,
        /// and pick the large size.
        /// </summary>
        private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_PIDL = 0x8;

        public static ImageSource? For(string path)
        {
            try
            {
                // A nonzero HRESULT or a zero ID list means the name could not be parsed; nothing
                // has been allocated yet, so it returns directly.
                if (SHParseDisplayName(path, 0, out var pidl, 0, out _) != 0 || pidl == 0) return null;
                try
                {
                    var info = new SHFILEINFO();
                    // The return value is ignored; success is judged only by whether hIcon was
                    // filled in.
                    SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_PIDL | SHGFI_ICON | SHGFI_LARGEICON);
                    if (info.hIcon == 0) return null;
                    try
                    {
                        // Int32Rect.Empty takes the whole icon, and FromEmptyOptions keeps the
                        // icon's own size.
                        var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        src.Freeze();
                        return src;
                    }
                    finally { DestroyIcon(info.hIcon); }
                }
                finally { Marshal.FreeCoTaskMem(pidl); }
            }
            catch { return null; }
        }

        /// <summary>
        /// The layout must match the native SHFILEINFOW, because Marshal.SizeOf of this struct is
        /// passed as the buffer size. The two strings are inline character arrays of 260 and 80
        /// characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, nint bindingContext, out nint pidl, uint sfgaoIn, out uint sfgaoOut);

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(nint pidl, uint attributes, ref SHFILEINFO info, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint hIcon);
    }
}
