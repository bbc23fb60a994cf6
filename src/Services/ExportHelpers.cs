/*
 * Helpers for exporting documents: ClassifyLink sorts a URL into web, relative or other links,
 * SanitizeXml drops characters that XML 1.0 cannot hold, and WriteViaTempFile has a caller's
 * writer fill a temporary file that then replaces the target.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MarkdownPreview.Services;

internal static class ExportHelpers
{
    /// <summary>
    /// Matches a leading scheme such as "https:". A drive path like "C:\doc.md" matches too, then
    /// parses as a file URI, so it ends up Other.
    /// </summary>
    private static readonly Regex SchemePrefix = new(@"^[A-Za-z][A-Za-z0-9+.\-]*:", RegexOptions.Compiled);

    internal enum LinkKind { Web, Relative, Other }

    internal static LinkKind ClassifyLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return LinkKind.Other;
        url = url.Trim();

        if (SchemePrefix.IsMatch(url))
            return Uri.TryCreate(url, UriKind.Absolute, out var abs)
                   && (abs.Scheme == Uri.UriSchemeHttp
                       || abs.Scheme == Uri.UriSchemeHttps
                       || abs.Scheme == Uri.UriSchemeMailto)
                ? LinkKind.Web
                : LinkKind.Other;

        // Protocol-relative ("//host/x") and backslash-rooted or UNC paths are Other, while a
        // plain "docs/a.md" falls through to Relative.
        if (url.StartsWith("//") || url.StartsWith(@"\\") || url.StartsWith(@"\"))
            return LinkKind.Other;

        return Uri.TryCreate(url, UriKind.Relative, out _) ? LinkKind.Relative : LinkKind.Other;
    }

    internal static string SanitizeXml(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        StringBuilder? sb = null;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            bool keep;
            bool pairedSurrogate = false;

            if (char.IsHighSurrogate(c))
            {
                pairedSurrogate = i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
                keep = pairedSurrogate;
            }
            else if (char.IsLowSurrogate(c))
            {
                keep = false;
            }
            else
            {
                // Keeps tab, line feed, carriage return and U+0020 to U+FFFD, so U+FFFE, U+FFFF
                // and other control characters are dropped.
                keep = c == 0x9 || c == 0xA || c == 0xD || (c >= 0x20 && c <= 0xFFFD);
            }

            if (keep)
            {
                sb?.Append(c);
                if (pairedSurrogate) { sb?.Append(text[i + 1]); i++; }
            }
            else if (sb is null)
            {
                sb = new StringBuilder(text.Length);
                sb.Append(text, 0, i);
            }
        }

        return sb?.ToString() ?? text;
    }

    internal static void WriteViaTempFile(string outputPath, Action<string> write)
    {
        var full = Path.GetFullPath(outputPath);
        // The temp file sits beside the target, e.g. "~out.docx.1a2b3c4d.tmp", so the target is
        // replaced only after the writer has finished.
        var tmp = Path.Combine(Path.GetDirectoryName(full) ?? ".",
            "~" + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");

        try
        {
            write(tmp);
            File.Move(tmp, full, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so the writer's own exception is the one that
            // propagates.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }
}
