using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace GalviTo;

/// <summary>
/// A WPF <see cref="Cursor"/> built from the cursor image the host sent.
/// Windows places an hCursor at the window position minus its hotspot, and
/// HotspotX/Y are exactly where the remote pointer is within the image, so
/// the cursor tracks the pointer without drawing anything and without
/// needing the video stream it overlays.
/// </summary>
internal static class RemoteCursor
{
    /// <summary>
    /// Straight alpha in video byte order (BGRA, top-down). Null when the
    /// image cannot be turned into a cursor.
    /// </summary>
    public static Cursor? Create(byte[] bgra, int width, int height, int hotX, int hotY)
    {
        // The 512 limit also keeps the size check from overflowing: 512 × 512 × 4 is 1,048,576
        // bytes. Any extra bytes after the image are ignored.
        if (width <= 0 || width > 512 || height <= 0 || height > 512 ||
            bgra.Length < width * height * 4) return null;

        var header = new BitmapV5Header
        {
            Size = (uint)Marshal.SizeOf<BitmapV5Header>(),
            Width = width,
            // A negative height stores rows top-down, like the video buffers.
            Height = -height,
            Planes = 1,
            BitCount = 32,
            // BI_BITFIELDS with straight alpha: the high byte is real opacity.
            Compression = BI_BITFIELDS,
            RedMask = 0x00FF0000,
            GreenMask = 0x0000FF00,
            BlueMask = 0x000000FF,
            AlphaMask = 0xFF000000
        };
        nint color = CreateDIBSection(nint.Zero, ref header, 0, out nint bits, nint.Zero, 0);
        // Either failure gives up; the mask does not exist yet, so only the colour bitmap may need
        // freeing.
        if (color == nint.Zero || bits == nint.Zero)
        {
            if (color != nint.Zero) DeleteObject(color);
            return null;
        }
        // Each mask row is padded to a multiple of 16 bits. For example, a width of 20 gives 2 × 2
        // = 4 bytes per row.
        nint mask = CreateBitmap(width, height, 1, 1, new byte[((width + 15) / 16) * 2 * height]);
        try
        {
            Marshal.Copy(bgra, 0, bits, width * height * 4);
            var info = new IconInfo
            {
                IsIcon = false,
                HotspotX = Math.Clamp(hotX, 0, width - 1),
                HotspotY = Math.Clamp(hotY, 0, height - 1),
                Mask = mask,
                Color = color
            };
            nint icon = CreateIconIndirect(ref info);
            return icon == nint.Zero ? null : CursorInteropHelper.Create(new CursorHandle(icon));
        }
        finally
        {
            // CreateIconIndirect copies both bitmaps, so they are freed whether or not the icon
            // was created.
            DeleteObject(color);
            if (mask != nint.Zero) DeleteObject(mask);
        }
    }

    /// <summary>
    /// Owns the icon handle and destroys it when the cursor releases it.
    /// </summary>
    private sealed class CursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// With ownsHandle true, DestroyIcon runs when the cursor releases the handle or the handle
        /// is finalized.
        /// </summary>
        public CursorHandle(nint handle) : base(true) => SetHandle(handle);
        protected override bool ReleaseHandle() => DestroyIcon(handle);
    }

    private const uint BI_BITFIELDS = 3;

    /// <summary>
    /// Field order and widths must match the native header: Size is taken from this layout, and GDI
    /// reads the fields by it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapV5Header
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
        public uint RedMask, GreenMask, BlueMask, AlphaMask;
        public uint CsType;
        public int RedX, RedY, RedZ, GreenX, GreenY, GreenZ, BlueX, BlueY, BlueZ;
        public uint GammaRed, GammaGreen, GammaBlue;
        public uint Intent, ProfileData, ProfileSize, Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        /// <summary>
        /// Marshalled as a 4-byte BOOL so the following fields sit where the native structure
        /// expects them.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint dc, ref BitmapV5Header header, uint usage,
        out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount,
        byte[] bits);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateIconIndirect(ref IconInfo info);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
