/*
 * Sequential-layout managed copies of the Win32 BITMAPINFOHEADER and ICONINFO structs for
 * P/Invoke. Field order and types must match the native definitions, with nint holding the bitmap
 * handles.
 */
using System.Runtime.InteropServices;

namespace XWinUI.Services;

[StructLayout(LayoutKind.Sequential)]
internal struct BITMAPINFOHEADER
{
    public uint biSize;
    public int biWidth;
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ICONINFO
{
    public bool fIcon;
    public int xHotspot;
    public int yHotspot;
    public nint hbmMask;
    public nint hbmColor;
}
