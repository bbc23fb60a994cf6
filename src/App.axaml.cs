using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System.Linq;
using MarkdownPreview.Services;
using MarkdownPreview.ViewModels;
using MarkdownPreview.Views;

namespace MarkdownPreview;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Any saved value other than "dark", including a missing setting, falls back to the
            // light theme.
            RequestedThemeVariant = AppSettings.LoadTheme() == "dark"
                ? Avalonia.Styling.ThemeVariant.Dark
                : Avalonia.Styling.ThemeVariant.Light;

            // İlk çalıştırmada .md dosya türü association'ını kullanıcı hesabına kaydet
            // (kullanıcı çift tıkladığında uygulama otomatik olarak açılsın).
            if (OperatingSystem.IsWindows())
            {
                // A failed registration is swallowed so the editor still starts. The check runs
                // again on the next launch only if the first-run state was not recorded.
                try
                {
                    if (FileAssociationService.IsFirstRun())
                    {
                        FileAssociationService.RegisterForCurrentUser();
                    }
                }
                catch
                {
                    // Sessiz başarısızlık - zarar yok
                }
            }

            // The window is created before the services because the file and dialog services take
            // it as their owner.
            var mainWindow = new MainWindow();
            var fileService = new FileService(mainWindow);
            var docxService = new DocxExportService();
            var pdfService = new PdfExportService();
            var dialogService = new DialogService(mainWindow);

            var vm = new MainWindowViewModel(fileService, dialogService, docxService, pdfService);
            mainWindow.DataContext = vm;

            // CLI argümanı varsa dosyayı aç
            var filePath = desktop.Args?.FirstOrDefault(a => !a.StartsWith('-'));
            // Only the first argument not starting with '-' is used. A path to a file that does
            // not exist is ignored without a message. A relative path is made full, so the recent
            // list keeps a path that still opens from another working folder.
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                vm.OpenPath(Path.GetFullPath(filePath));
            }

            desktop.MainWindow = mainWindow;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
