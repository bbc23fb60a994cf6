/*
 * Tests the file-level jobs. Byte input is decoded with encoding detection. A save keeps code page
 * 1254 until the text needs UTF-8, and the recent-file list stays bounded and is persisted. The
 * preview's footnote rewriting is checked, and a pasted Windows DIB is turned into a PNG. The UI
 * tests drive a headless main window through TestApp and pump its dispatcher.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using MarkdownPreview.Services;

namespace MarkdownPreview.Tests;

public class FileJobTests
{
    /// <summary>
    /// Code page 1254 is only available after the code-pages provider is registered, so it is set
    /// in the static constructor after that call.
    /// </summary>
    private static readonly Encoding Turkish;

    static FileJobTests()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Turkish = Encoding.GetEncoding(1254);
    }

    [Fact]
    public void Decoding_follows_BOM_then_UTF16_pattern_then_strict_UTF8_then_1254()
    {
        // Uses letters whose bytes differ between UTF-8, UTF-16, UTF-32 and 1254.
        const string text = "Şişli ığdır";
        // Prepends the given byte-order mark to the encoded text.
        byte[] With(byte[] bom, Encoding encoding) => [.. bom, .. encoding.GetBytes(text)];
        // Each row holds the input bytes, the expected encoding type, its code page and whether a
        // BOM was present.
        var cases = new (byte[] Bytes, Type Kind, int CodePage, bool Bom)[]
        {
            (With([0xEF, 0xBB, 0xBF], Encoding.UTF8), typeof(UTF8Encoding), 65001, true),
            (Encoding.UTF8.GetBytes(text), typeof(UTF8Encoding), 65001, false),
            (With([0xFF, 0xFE], Encoding.Unicode), typeof(UnicodeEncoding), 1200, true),
            (With([0xFE, 0xFF], Encoding.BigEndianUnicode), typeof(UnicodeEncoding), 1201, true),
            (Encoding.Unicode.GetBytes(text), typeof(UnicodeEncoding), 1200, false),
            (Encoding.BigEndianUnicode.GetBytes(text), typeof(UnicodeEncoding), 1201, false),
            (With([0xFF, 0xFE, 0, 0], Encoding.UTF32), typeof(UTF32Encoding), 12000, true),
            (Turkish.GetBytes(text), Turkish.GetType(), 1254, false),
        };
        foreach (var (bytes, kind, codePage, bom) in cases)
        {
            var (decoded, encoding) = TextFileCodec.Decode(bytes);
            Assert.Equal(text, decoded);
            Assert.IsType(kind, encoding);
            Assert.Equal(codePage, encoding.CodePage);
            // A BOM found on read is kept in the returned encoding's preamble. BOM-less input
            // yields an encoding with an empty preamble.
            Assert.Equal(bom, encoding.GetPreamble().Length > 0);
        }
    }

    [AvaloniaFact]
    public async Task Save_keeps_1254_until_the_text_needs_UTF8_and_leaves_no_temp_file()
    {
        // The file is created empty and then overwritten with raw 1254 bytes, so it has no BOM.
        var path = TestApp.TempFile("eski.md", "");
        File.WriteAllBytes(path, Turkish.GetBytes("Şişli"));
        var window = TestApp.Start(path);
        var vm = window.Vm();

        // Offset 5 is just after the five letters of "Şişli".
        window.Editor().Document.Insert(5, " ığdır");
        await vm.SaveCommand.ExecuteAsync(null);
        // Every character still fits code page 1254, so the file keeps that encoding.
        Assert.Equal(Turkish.GetBytes("Şişli ığdır"), File.ReadAllBytes(path));
        Assert.Equal("Kaydedildi: eski.md", vm.StatusText);
        Assert.False(vm.IsDirty);

        // "✓" has no 1254 byte, so the next save must switch the file to UTF-8.
        window.Editor().Document.Insert(0, "✓ ");
        await vm.SaveCommand.ExecuteAsync(null);
        // The bytes match with no preamble, so the switch writes UTF-8 without a BOM.
        Assert.Equal(Encoding.UTF8.GetBytes("✓ Şişli ığdır"), File.ReadAllBytes(path));
        Assert.Contains("UTF-8'e dönüştürüldü", vm.StatusText);
        // Only the saved file remains in its folder, so any temporary file from the save is gone.
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [AvaloniaFact]
    public async Task Recent_list_keeps_ten_newest_first_without_duplicates_and_drops_missing_files()
    {
        var window = TestApp.Start();
        var vm = window.Vm();
        // Twelve files named d1 to d12, each in its own temp folder with a heading equal to its
        // number.
        var paths = Enumerable.Range(1, 12).Select(i => TestApp.TempFile($"d{i}.md", $"# {i}")).ToList();
        foreach (var path in paths)
            vm.OpenPath(path);
        // Reopening d6 moves it to the front instead of adding a second entry.
        vm.OpenPath(paths[5]);

        // After twelve opens the list is d12 down to d3, capped at ten. Moving d6 to the front
        // gives d6, d12, d11, d10, d9, d8, d7, d5, d4, d3.
        var expected = new[] { paths[5], paths[11], paths[10], paths[9], paths[8], paths[7], paths[6], paths[4], paths[3], paths[2] };
        Assert.Equal(expected, vm.RecentFiles);
        Assert.Equal(expected, RecentFilesStore.Load());

        File.Delete(paths[9]);
        // Opening a deleted recent file reports it, removes it from memory and storage, and leaves
        // d6 open.
        await vm.OpenRecentCommand.ExecuteAsync(paths[9]);
        Assert.Equal("Dosya bulunamadı: d10.md", vm.StatusText);
        Assert.DoesNotContain(paths[9], vm.RecentFiles);
        Assert.DoesNotContain(paths[9], RecentFilesStore.Load());
        Assert.Equal(paths[5], vm.CurrentFilePath);

        await vm.OpenRecentCommand.ExecuteAsync(paths[2]);
        // paths[2] is d3, whose content is "# 3".
        Assert.Equal("# 3", vm.MarkdownText);
        Assert.Equal(paths[2], vm.RecentFiles[0]);
    }

    [AvaloniaFact]
    public void Preview_separates_adjacent_footnotes_skips_code_and_drops_unreferenced_definitions()
    {
        var vm = TestApp.Start().Vm();
        // Two adjacent references, the same references inside a code span, and an unreferenced
        // definition "[^z]".
        vm.MarkdownText = "a[^x][^y] `b[^x][^y]`\n\n[^x]: X\n[^y]: Y\n[^z]: Z\n";
        // 700 ms is longer than the preview's update delay.
        TestApp.Wait(700);
        // Marks are numbered by first reference and separated by a space. The code span stays
        // literal, and "[^z]" is dropped.
        Assert.Equal("a¹ ² `b[^x][^y]`\n\n¹ X\n² Y\n", vm.PreviewMarkdown);
    }

    [AvaloniaFact]
    public void Pasted_DIB_with_a_V5_header_and_bit_masks_keeps_its_pixels()
    {
        // Windows-only paste: its DIB → PNG step, on a 2×1 32 bpp image whose masks sit inside
        // the 124-byte header; the pixels are red, then blue.
        var dib = new byte[132];
        // Follows the BITMAPV5HEADER layout. The fields are header size 124, width 2 and height 1,
        // and then planes 1 in the low half with 32 bits per pixel in the high half. Compression
        // is 3 (bit fields), and the red, green, blue and alpha masks sit at 40–52.
        foreach (var (offset, value) in new[] { (0, 124u), (4, 2u), (8, 1u), (12, 0x200001u), (16, 3u), (40, 0xFF0000u), (44, 0xFF00u), (48, 0xFFu), (52, 0xFF000000u) })
            BitConverter.GetBytes(value).CopyTo(dib, offset);
        // Pixel data starts right after the 124-byte header. As little-endian words it reads
        // 0xFFFF0000, which is red under the masks, and then 0xFF0000FF, which is blue.
        new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }.CopyTo(dib, 124);
        // DibToPng is private and static, so reflection is the only way to call it.
        var toPng = typeof(ClipboardImage).GetMethod("DibToPng", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var bitmap = new Bitmap(new MemoryStream((byte[])toPng.Invoke(null, [dib])!));
        var pixels = new byte[8];
        // The buffer is pinned so its address stays fixed while CopyPixels writes to it.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        bitmap.CopyPixels(new PixelRect(0, 0, 2, 1), handle.AddrOfPinnedObject(), 8, 8);
        handle.Free();
        // The pixels are read back in blue-green-red-alpha order, so red again reads 0,0,255,255
        // and blue reads 255,0,0,255.
        Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, pixels);
    }
}
