/*
 * Holds the editor state behind the main window: the markdown text, a delayed preview copy, the
 * file path, its encoding, a dirty flag and a recent-files list mirrored to RecentFilesStore. Each
 * text change marks the document dirty and restarts a 350 ms timer whose tick renders the preview
 * through FootnotePreview. New, Open and open-recent first pass through
 * ConfirmDiscardChangesAsync, which may save via SaveCoreAsync. Successful opens and saves move
 * the path to the top of the recent list. Exports copy the text, run the export service on the
 * thread pool and report progress and errors only through StatusText.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MarkdownPreview.Services;

namespace MarkdownPreview.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    private readonly IDocxExportService _docxExportService;
    private readonly IPdfExportService _pdfExportService;
    /// <summary>
    /// Kept from the last open or save so the next save can reuse the file's encoding.
    /// </summary>
    private Encoding _encoding = TextFileCodec.Utf8NoBom; // açılan dosya kodlaması (yoksa UTF-8)
    private readonly DispatcherTimer _previewTimer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private string? _currentFilePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private bool _isDirty;

    private const string DefaultDocument =
        "# ValteFen Editör\n\nSoldaki panele **markdown** yazın, sağda canlı önizlemesini görün.\n\n## Özellikler\n\n- Canlı önizleme\n- *Italik*, **kalın**, `kod`\n- Listeler ve [bağlantılar](https://www.markdownguide.org)\n\n1. Word'e aktar düğmesine basın\n2. Gerçek bir `.docx` dosyası üretilir\n\n> Alıntı bloğu da desteklenir.\n\n| Ad | Değer |\n| --- | --- |\n| Satır 1 | 100 |\n| Satır 2 | 200 |\n\n```csharp\nConsole.WriteLine(\"Merhaba dünya\");\n```\n";

    [ObservableProperty]
    private string _markdownText = DefaultDocument;

    /// <summary>
    /// Rendered at construction so the first preview does not wait for a timer tick.
    /// </summary>
    [ObservableProperty]
    private string _previewMarkdown = FootnotePreview.Transform(DefaultDocument);

    [ObservableProperty]
    private string _statusText = "Hazır";

    /// <summary>
    /// Newest first, trimmed to RecentFilesStore.MaxItems by AddRecent.
    /// </summary>
    public ObservableCollection<string> RecentFiles { get; } = new();
    /// <summary>
    /// This property does not notify by itself, so every place that changes RecentFiles raises it
    /// by hand.
    /// </summary>
    public bool HasRecentFiles => RecentFiles.Count > 0;

    public MainWindowViewModel(IFileService fileService, IDialogService dialogService,
        IDocxExportService docxExportService, IPdfExportService pdfExportService)
    {
        _fileService = fileService;
        _dialogService = dialogService;
        _docxExportService = docxExportService;
        _pdfExportService = pdfExportService;

        // Yazarken önizlemeyi her tuşta değil, kısa bir beklemeden sonra yenile.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _previewTimer.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the timer one-shot, giving one render per pause in
            // typing.
            _previewTimer.Stop();
            PreviewMarkdown = FootnotePreview.Transform(MarkdownText);
        };

        // Entries are added directly without AddRecent, so loading does not write the stored list
        // back.
        foreach (var path in RecentFilesStore.Load())
            RecentFiles.Add(path);
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    /// <summary>
    /// This also runs when New and the open paths assign text; they clear IsDirty afterwards, so
    /// that assignment order matters.
    /// </summary>
    partial void OnMarkdownTextChanged(string value)
    {
        IsDirty = true;
        _previewTimer.Stop();
        // Restarting the countdown on each change means typing every 100 ms delays the preview
        // until 350 ms after the last keystroke.
        _previewTimer.Start();
    }

    private void AddRecent(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // Yinelenenleri temizle + en üste al.
        var existing = RecentFiles.FirstOrDefault(p =>
            string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        // For example, with [b.md, A.md], adding a.md removes A.md and inserts a.md at the top,
        // giving [a.md, b.md].
        if (existing is not null) RecentFiles.Remove(existing);

        RecentFiles.Insert(0, path);
        // Keep at most RecentFilesStore.MaxItems entries, dropping the oldest from the end, and
        // persist after every change.
        while (RecentFiles.Count > RecentFilesStore.MaxItems)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);

        RecentFilesStore.Save(RecentFiles);
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    [RelayCommand]
    private async Task OpenRecentAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The unsaved-changes prompt comes before the existence check, so the user is asked even
        // when the file turns out to be missing.
        if (!await ConfirmDiscardChangesAsync()) return;

        if (!File.Exists(path))
        {
            // Taşınmış/silinmiş dosyayı listeden düş.
            var existing = RecentFiles.FirstOrDefault(p =>
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) RecentFiles.Remove(existing);
            RecentFilesStore.Save(RecentFiles);
            OnPropertyChanged(nameof(HasRecentFiles));
            StatusText = $"Dosya bulunamadı: {Path.GetFileName(path)}";
            return;
        }
        OpenPath(path);
    }

// Geliştirme/önizleme için — platform servislerini no-op'larla doldurur.
    public MainWindowViewModel()
        : this(new NullFileService(), new NullDialogService(), new DocxExportService(), new PdfExportService())
    {
    }

    /// <summary>
    /// Raised again whenever CurrentFilePath or IsDirty changes, through NotifyPropertyChangedFor.
    /// </summary>
    public string Title
    {
        get
        {
            // For example, an unsaved edit to notes.md gives "*notes.md — ValteFen Editör".
            var name = CurrentFilePath is null ? "Adsız" : Path.GetFileName(CurrentFilePath);
            return $"{(IsDirty ? "*" : string.Empty)}{name} — ValteFen Editör";
        }
    }

    public void OpenPath(string path)
    {
        try
        {
            // Returns the text together with the encoding it was read in, which is kept for later
            // saves.
            var (text, enc) = TextFileCodec.Read(path);
            MarkdownText = text;
            _encoding = enc;
            CurrentFilePath = path;
            // Assigning MarkdownText above set IsDirty through OnMarkdownTextChanged; this clears
            // it again.
            IsDirty = false;
            StatusText = $"Açıldı: {Path.GetFileName(path)}";
            AddRecent(path);
        }
        catch (Exception ex)
        {
            // If the read throws, the previous text, path and encoding stay as they were.
            StatusText = $"Açma hatası: {ex.Message}";
        }
    }

    /// <summary>
    /// Yeni/aç öncesi: belgede kaydedilmemiş değişiklik varsa kullanıcıya sorar.
    /// Devam edilebilirse true, iptalse false döner.
    /// </summary>
    public async Task<bool> ConfirmDiscardChangesAsync()
    {
        // A clean document goes ahead without showing any dialog.
        if (!IsDirty) return true;

        var name = CurrentFilePath is null ? "Adsız" : Path.GetFileName(CurrentFilePath);
        switch (await _dialogService.ConfirmUnsavedAsync(name))
        {
            case UnsavedChoice.Save:
                // A cancelled save dialog or a failed write returns false, so the pending New or
                // Open is dropped.
                return await SaveCoreAsync(); // başarıyla kaydedilirse devam
            case UnsavedChoice.Discard:
                return true;
            default:
                // Cancel, and any other value, stops the pending action.
                return false;
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (!await ConfirmDiscardChangesAsync()) return;

        MarkdownText = string.Empty;
        // A new document starts over with UTF-8 without BOM instead of the last file's encoding.
        _encoding = TextFileCodec.Utf8NoBom;
        CurrentFilePath = null;
        IsDirty = false;
        StatusText = "Yeni belge";
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        try
        {
            if (!await ConfirmDiscardChangesAsync()) return;

            var picked = await _fileService.OpenMarkdownAsync();
            // On cancel, no state changes.
            if (picked is null) return; // iptal edildi
            MarkdownText = picked.Content;
            _encoding = picked.Encoding;
            CurrentFilePath = picked.Path;
            IsDirty = false;
            StatusText = $"Açıldı: {Path.GetFileName(picked.Path)}";
            AddRecent(picked.Path);
        }
        catch (Exception ex)
        {
            StatusText = $"Açma hatası: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync();

    // Başarılı kaydetmede true, iptal/hatada false döner.
    private async Task<bool> SaveCoreAsync()
    {
        try
        {
            var content = MarkdownText;
            // ChooseForSave may move away from the original encoding when the text needs it;
            // switched reports this for the status message.
            var encoding = TextFileCodec.ChooseForSave(content, _encoding, out var switched);
            var saved = await _fileService.SaveMarkdownAsync(content, CurrentFilePath, encoding);
            // Null means no file was written, so the path, encoding and dirty flag are left
            // unchanged.
            if (saved is null) return false;

            _encoding = encoding;
            CurrentFilePath = saved;
            // If the user typed during the awaited save, MarkdownText no longer equals the saved
            // snapshot and the document stays dirty.
            IsDirty = MarkdownText != content; // kaydetme sırasında değiştiyse kirli kalsın
            StatusText = switched
                ? $"Kaydedildi: {Path.GetFileName(saved)} (özgün kodlama bazı karakterleri desteklemediği için UTF-8'e dönüştürüldü)"
                : $"Kaydedildi: {Path.GetFileName(saved)}";
            AddRecent(saved);
            return true;
        }
        catch (Exception ex)
        {
            StatusText = $"Kaydetme hatası: {ex.Message}";
            return false;
        }
    }

    [RelayCommand]
    private async Task ExportDocxAsync()
    {
        try
        {
            // For example, /docs/notes.md suggests notes.docx; an untitled document suggests
            // belge.docx.
            var suggested = CurrentFilePath is null
                ? "belge.docx"
                : Path.GetFileNameWithoutExtension(CurrentFilePath) + ".docx";

            var target = await _fileService.PickDocxTargetAsync(suggested);
            if (target is null) return; // iptal edildi

            StatusText = "Word'e aktarılıyor...";
            // The text is captured on the UI thread so the background export works on a fixed
            // snapshot and not the live property.
            var markdown = MarkdownText;
            // Exceptions from the export come back through the await and are reported by the catch
            // below.
            await Task.Run(() => _docxExportService.Export(markdown, target));
            StatusText = $"Word'e aktarıldı: {Path.GetFileName(target)}";
        }
        catch (Exception ex)
        {
            StatusText = $"Aktarma hatası: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        try
        {
            var suggested = CurrentFilePath is null
                ? "belge.pdf"
                : Path.GetFileNameWithoutExtension(CurrentFilePath) + ".pdf";

            var target = await _fileService.PickPdfTargetAsync(suggested);
            if (target is null) return; // iptal edildi

            StatusText = "PDF'e aktarılıyor...";
            var markdown = MarkdownText;
            await Task.Run(() => _pdfExportService.Export(markdown, target));
            StatusText = $"PDF'e aktarıldı: {Path.GetFileName(target)}";
        }
        catch (Exception ex)
        {
            StatusText = $"PDF hatası: {ex.Message}";
        }
    }

    /// <summary>
    /// Pickers return null, which the commands treat as cancel, so nothing is opened, saved or
    /// exported.
    /// </summary>
    private sealed class NullFileService : IFileService
    {
        public Task<FilePick?> OpenMarkdownAsync() => Task.FromResult<FilePick?>(null);

        public Task<string?> SaveMarkdownAsync(string content, string? existingPath, Encoding encoding)
            => Task.FromResult<string?>(null);

        public Task<string?> PickDocxTargetAsync(string suggestedName) => Task.FromResult<string?>(null);

        public Task<string?> PickPdfTargetAsync(string suggestedName) => Task.FromResult<string?>(null);
    }

    private sealed class NullDialogService : IDialogService
    {
        /// <summary>
        /// Always choosing Cancel means a dirty document is never replaced when these placeholder
        /// services are used.
        /// </summary>
        public Task<UnsavedChoice> ConfirmUnsavedAsync(string documentName)
            => Task.FromResult(UnsavedChoice.Cancel);
    }
}
