/*
 * Keeps a recent-files list as a text file in the user's roaming application data folder, one path
 * per line, capped at MaxItems; Load and Save swallow all exceptions, so a missing or unreadable
 * file gives an empty list and a failed write is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MarkdownPreview.Services;

/// <summary>Açık dosya geçmişini %AppData%\Meditek Arge\MediMD Editör\recent.txt’te tutar.</summary>
public static class RecentFilesStore
{
    public const int MaxItems = 10;

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Calletor Arge", "MediMD Editör");

    private static string FilePath => Path.Combine(Dir, "recent.txt");

    public static List<string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<string>();
            // Blank lines are filtered before Take, so they never use up one of the ten slots.
            return File.ReadAllLines(FilePath)
                       .Where(l => !string.IsNullOrWhiteSpace(l))
                       .Take(MaxItems)
                       .ToList();
        }
        catch { return new List<string>(); }
    }

    public static void Save(IEnumerable<string> items)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(FilePath, items.Take(MaxItems));
        }
        catch { /* sorun değil */ }
    }
}
