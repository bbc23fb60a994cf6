/*
 * Reads a device-independent bitmap from the Windows clipboard through user32 and kernel32 calls
 * and turns it into PNG bytes. TryGetPng checks for the format, opens the clipboard, locks its
 * memory handle and copies the whole block into a managed array. It then releases the lock and the
 * clipboard in nested finally blocks, in reverse order. DibToPng puts a 14-byte BMP file header in
 * front of the copy so Avalonia's Bitmap can decode it, then re-encodes it as PNG. The failure
 * cases it checks for return null instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Media.Imaging;

namespace MarkdownPreview.Services;

/// <summary>
/// Windows panosundaki resmi (CF_DIB) PNG baytına çevirir.
/// Platforma özel P/Invoke kullanır: user32 + kernel32.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ClipboardImage
{
    /// <summary>
    /// Clipboard format id for a packed DIB: the header, an optional color table, then the pixels,
    /// with no file header.
    /// </summary>
    private const uint CF_DIB = 8;

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr hMem);

    /// <summary>Panoda bir resim var mı.</summary>
    public static bool HasImage() => IsClipboardFormatAvailable(CF_DIB);

    /// <summary>Panodan PNG baytı al. Resim yoksa veya dönüştürme hata verirse null.</summary>
    public static byte[]? TryGetPng()
    {
        // Checking first means the clipboard is never opened when no image is present.
        if (!IsClipboardFormatAvailable(CF_DIB)) return null;
        // Passing IntPtr.Zero ties the clipboard to the current task rather than a window; if
        // another process holds it, opening fails and null is returned.
        if (!OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            // The handle belongs to the clipboard, so it is only locked and unlocked here and
            // never freed.
            var hMem = GetClipboardData(CF_DIB);
            if (hMem == IntPtr.Zero) return null;

            var ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero) return null;
            try
            {
                var size = (int)GlobalSize(hMem);
                // A block no larger than a 40-byte BITMAPINFOHEADER cannot hold any pixel data.
                if (size <= 40) return null;
                var dib = new byte[size];
                Marshal.Copy(ptr, dib, 0, size);
                return DibToPng(dib);
            }
            finally
            {
                // Unlocking happens before the outer finally closes the clipboard, while the
                // handle is still valid.
                GlobalUnlock(hMem);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>CF_DIB (BITMAPINFOHEADER...) → BMP → PNG. Avalonia zaten BMP'yi anlıyor.</summary>
    private static byte[]? DibToPng(byte[] dib)
    {
        try
        {
            // The first DWORD of a DIB is its header size: 40 for BITMAPINFOHEADER, and larger for
            // the V4 and V5 headers.
            var headerSize = BitConverter.ToInt32(dib, 0);
            if (headerSize < 40) return null;

            // BITMAPINFOHEADER stores biBitCount at offset 14, biCompression at 16 and biClrUsed
            // at 32.
            var bitCount = BitConverter.ToUInt16(dib, 14);
            var compression = BitConverter.ToUInt32(dib, 16);
            var clrUsed = BitConverter.ToUInt32(dib, 32);
            // An 8-bit image with clrUsed 0 gets 256 entries, which is 1024 bytes of color table;
            // a 24-bit image gets 0.
            var paletteEntries = clrUsed != 0
                ? (int)clrUsed
                : (bitCount <= 8 ? (1 << bitCount) : 0);
            var colorTable = paletteEntries * 4;
            // BI_BITFIELDS (3): 40 baytlık başlıktan hemen sonra 12 baytlık renk maskesi gelir;
            // V4 ve V5 başlıklarında maskeler başlığın içindedir.
            var bitfields = compression == 3 && headerSize == 40 ? 12 : 0;
            // An 8-bit image with a 40-byte header gives 14+40+1024+0 = 1078; a 32-bit
            // BI_BITFIELDS image gives 14+40+0+12 = 66.
            var pixelOffset = 14 + headerSize + colorTable + bitfields;

            // The file header carries "BM", the total size at offset 2 and the pixel offset at 10;
            // its reserved bytes 6–9 stay zero.
            var total = 14 + dib.Length;
            var bmp = new byte[total];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(total).CopyTo(bmp, 2);
            BitConverter.GetBytes(pixelOffset).CopyTo(bmp, 10);
            Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);

            using var bitmapStream = new MemoryStream(bmp);
            using var bitmap = new Bitmap(bitmapStream);
            using var ms = new MemoryStream();
            bitmap.Save(ms);
            return ms.ToArray();
        }
        catch
        {
            // Short or malformed headers and decode errors all end here as null.
            return null;
        }
    }
}
