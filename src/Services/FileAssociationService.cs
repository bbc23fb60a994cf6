/*
 * Registers the app as the current user's handler for markdown file extensions by writing a ProgId
 * and extension keys under Software\Classes. It then records a marker value so IsFirstRun turns
 * false, and tells the shell that associations changed.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MarkdownPreview.Services;

[SupportedOSPlatform("windows")]
public static class FileAssociationService
{
    private const string ProgId = "MediMD.Document";
    private const string FriendlyType = "MediMD Belgesi";
    private const string AppRegRoot = @"Software\Calletor Arge\MediMD Editör";
    private static readonly string[] Extensions = [".md", ".markdown", ".mkd"];

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;

    public static bool IsFirstRun()
    {
        using var key = Registry.CurrentUser.OpenSubKey(AppRegRoot);
        // First run means the marker value is absent, whether or not the key itself exists.
        return key?.GetValue("FileAssociationsRegistered") is null;
    }

    public static void RegisterForCurrentUser()
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Çalıştırılabilir yol belirlenemedi.");

        using (var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!)
        {
            using (var prog = classes.CreateSubKey(ProgId)!)
            {
                prog.SetValue(null, FriendlyType);
                using (var icon = prog.CreateSubKey("DefaultIcon")!)
                    icon.SetValue(null, $"\"{exe}\",0");
                // The shell replaces %1 with the opened file's path, and the exe path is quoted so
                // spaces in it survive.
                using (var open = prog.CreateSubKey(@"shell\open\command")!)
                    open.SetValue(null, $"\"{exe}\" \"%1\"");
            }

            foreach (var ext in Extensions)
            {
                using var extKey = classes.CreateSubKey(ext)!;
                extKey.SetValue(null, ProgId);
                using var owp = extKey.CreateSubKey("OpenWithProgids")!;
                // An empty value named after the ProgId lists the app under Open with and needs no
                // data.
                owp.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
            }
        }

        // The marker is set only after all keys are written, so an exception above leaves
        // IsFirstRun true.
        MarkRegistered();
        NotifyShell();
    }

    private static void MarkRegistered()
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRegRoot)!;
        key.SetValue("FileAssociationsRegistered", "1");
    }

    /// <summary>
    /// Broadcasts an association change so the shell refreshes icons and handlers for the
    /// extensions.
    /// </summary>
    private static void NotifyShell()
        => SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
}
