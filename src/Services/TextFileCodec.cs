using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MarkdownPreview.Services;

/// <summary>
/// Text files are read by BOM, UTF-16 NUL signatures or UTF-8.
/// UTF-8 is tried before the Windows-1254 fallback; UTF-16 must start with BOM or NUL pattern.
/// </summary>
public static class TextFileCodec
{
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private const int TurkishAnsiCodePage = 1254; // Windows-1254, Turkish/Latin-5

    static TextFileCodec()
    {
        // On .NET Core/5+, non-UTF code pages (ex. 1254) require explicit registration.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Detect encoding from BOM, UTF-16 NUL signature or UTF-8 payload.
    /// </summary>
    public static (string Text, Encoding Encoding) Decode(byte[] bytes)
    {
        // Returning a BOM-emitting encoding makes the file keep its BOM when saved.
        if (StartsWith(bytes, 0xEF, 0xBB, 0xBF))
            return (new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)
                        .GetString(bytes, 3, bytes.Length - 3),
                    new UTF8Encoding(true));

        // This must come before the FF FE check, because FF FE is also the start of the UTF-32 LE
        // BOM.
        if (StartsWith(bytes, 0xFF, 0xFE, 0x00, 0x00))
            return (new UTF32Encoding(false, true).GetString(bytes, 4, bytes.Length - 4),
                    new UTF32Encoding(false, true));

        if (StartsWith(bytes, 0xFF, 0xFE))
            return (new UnicodeEncoding(false, true).GetString(bytes, 2, bytes.Length - 2),
                    new UnicodeEncoding(false, true)); // UTF-16 LE

        if (StartsWith(bytes, 0xFE, 0xFF))
            return (new UnicodeEncoding(true, true).GetString(bytes, 2, bytes.Length - 2),
                    new UnicodeEncoding(true, true)); // UTF-16 BE

        var utf16 = DetectBomlessUtf16(bytes);
        if (utf16 != null)
            return (utf16.GetString(bytes), utf16);

        // BOM-less: try strict UTF-8 first; else Windows-1254 without exception (byte 0x96 is invalid UTF-8).
        try
        {
            var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            // Valid UTF-8 without a BOM is saved back without a BOM.
            return (strictUtf8.GetString(bytes), Utf8NoBom);
        }
        catch (DecoderFallbackException) { /* invalid UTF-8 payload */ }

        var tr1254 = Encoding.GetEncoding(TurkishAnsiCodePage);
        return (tr1254.GetString(bytes), tr1254);
    }

    /// <summary>
    /// If the original ANSI code page cannot encode the text, switch to UTF-8 without BOM.
    /// </summary>
    public static Encoding ChooseForSave(string text, Encoding original, out bool switched)
    {
        switched = false;
        // UTF encodings can represent any string, so they need no check.
        bool isUtf = original is UTF8Encoding || original is UnicodeEncoding || original is UTF32Encoding;
        if (isUtf) return original;

        // ExceptionFallback makes unencodable characters throw instead of being silently replaced
        // with '?'.
        var strict = Encoding.GetEncoding(original.CodePage,
            EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
        try
        {
            // Empty text counts as encodable, so the original encoding is kept.
            _ = strict.GetByteCount(text);
            return original;
        }
        catch (EncoderFallbackException)
        {
            switched = true;
            return Utf8NoBom;
        }
    }

    public static async Task<(string Text, Encoding Encoding)> ReadAsync(Stream stream)
    {
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return Decode(ms.ToArray());
    }

    public static (string Text, Encoding Encoding) Read(string path)
        => Decode(File.ReadAllBytes(path));

    /// <summary>Write to temp file then replace original (interruption-safe).</summary>
    public static async Task WriteAtomicAsync(string path, string text, Encoding encoding)
    {
        var fullPath = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(fullPath)!;
        // The temp file sits in the same folder so the replace stays on one volume.
        var tmp = Path.Combine(folder, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await using (var writer = new StreamWriter(fs, encoding))
            {
                await writer.WriteAsync(text);
                await writer.FlushAsync();
                // The data is flushed to disk before the swap, so the replace never exposes a
                // partly written file.
                fs.Flush(flushToDisk: true);
            }

            // File.Replace requires an existing destination, so new files are moved instead.
            if (File.Exists(fullPath))
                File.Replace(tmp, fullPath, null, ignoreMetadataErrors: true);
            else
                File.Move(tmp, fullPath);
        }
        finally
        {
            // After a successful replace or move, tmp no longer exists. This only cleans up on
            // failure.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>BOM-less UTF-16 if NUL pattern is consistent; otherwise null.</summary>
    private static Encoding? DetectBomlessUtf16(byte[] bytes)
    {
        // Only the first 4096 bytes are sampled, rounded down to an even count so bytes[i + 1]
        // stays in range. For example, 4097 bytes give 4096 and 7 bytes give 6.
        int sample = Math.Min(bytes.Length, 4096) & ~1;
        if (sample < 4) return null;
        int evenNul = 0, oddNul = 0;
        for (int i = 0; i < sample; i += 2)
        {
            if (bytes[i] == 0x00) evenNul++;
            if (bytes[i + 1] == 0x00) oddNul++;
        }
        int pairs = sample / 2;
        // With 2048 pairs, UTF-16 LE needs more than 819 NULs in odd positions and fewer than 103
        // in even positions.
        if (oddNul > pairs * 0.4 && evenNul < pairs * 0.05) return new UnicodeEncoding(false, false); // UTF-16 LE
        if (evenNul > pairs * 0.4 && oddNul < pairs * 0.05) return new UnicodeEncoding(true, false);  // UTF-16 BE
        return null;
    }

    private static bool StartsWith(byte[] bytes, params byte[] prefix)
    {
        if (bytes.Length < prefix.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
            if (bytes[i] != prefix[i]) return false;
        return true;
    }
}
