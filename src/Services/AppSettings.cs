using System;
using System.IO;

namespace MarkdownPreview.Services;

/// <summary>
/// Platformdan bağımsız uygulama ayarları; %AppData%\Calletor Arge\ValteFen Editör\ altında saklanır.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Recomputed on every access, under the user's roaming application data folder.
    /// </summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Calletor Arge", "ValteFen Editör");

    private static string ThemeFile => Path.Combine(Dir, "theme.txt");

    /// "light" / "dark" / null (kayıtlı tercih yoksa — o zaman sistem temasına uyulur).
    public static string? LoadTheme()
    {
        // Trim and lowercase so "Dark\n" reads as "dark"; any read error counts as no preference.
        try { return File.Exists(ThemeFile) ? File.ReadAllText(ThemeFile).Trim().ToLowerInvariant() : null; }
        catch { return null; }
    }

    public static void SaveTheme(string variant)
    {
        try
        {
            // WriteAllText does not create missing folders.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ThemeFile, variant);
        }
        catch
        {
            // Tema tercihi kalıcı olmasa da uygulama akışı bozulmasın.
        }
    }
}
