/*
 * View model behind the main window. It owns the file list, the option checkboxes, the progress
 * counters, the log and the account display, all as observable properties bound from XAML. Files
 * come in through AddFiles and AddFolder, are selected per row or through SelectAll, and are
 * converted one at a time by RunConversions with the options as they stand when the run starts.
 * LoadSavedSettings fills the options from disk, and the window's sign-in code updates the status
 * bar through SetAccount.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ConverterWin3.Models;
using ConverterWin3.Services;

namespace ConverterWin3.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [ObservableProperty]
        private ObservableCollection<SourceFile> _files = new();

        [ObservableProperty]
        private bool _moduleSystem = false;

        [ObservableProperty]
        private bool _strictMode = false;

        [ObservableProperty]
        private bool _generateTsConfig = false;

        [ObservableProperty]
        private bool _inferTypes = false;

        [ObservableProperty]
        private bool _handleJsx = false;

        [ObservableProperty]
        private double _progress = 0;

        [ObservableProperty]
        private bool _isConverting;

        [ObservableProperty]
        private int _totalFiles;

        [ObservableProperty]
        private int _convertedCount;

        [ObservableProperty]
        private int _errorCount;

        [ObservableProperty]
        private ObservableCollection<string> _logMessages = new();

        [ObservableProperty]
        private bool _selectAll = true;

        // Auth
        [ObservableProperty]
        private AccountInfo? _account;

        [ObservableProperty]
        private bool _isLoggedIn;

        [ObservableProperty]
        private string? _accountDisplay = "Guest";

        [ObservableProperty]
        private string? _planDisplay = "free";

        [ObservableProperty]
        private string? _limitsDisplay = "0 files";

        /// <summary>
        /// Called after a row's checkbox binding has already changed IsSelected, so it only needs
        /// to recompute the SelectAll state.
        /// </summary>
        [RelayCommand]
        public void ToggleSelection(SourceFile? file)
        {
            if (file == null) return;
            UpdateSelectAll();
        }

        /// <summary>
        /// A null account, or one without a plan, shows Guest with 5 files. Otherwise IsLoggedIn
        /// depends only on an email being present, and the plan label falls back from DisplayName
        /// to Name to the Free constant. For the limit, any negative value such as -1 shows
        /// Unlimited, and 20 shows 20 files.
        /// </summary>
        public void SetAccount(AccountInfo? account, string? token)
        {
            Account = account;
            if (account == null || account.Plan == null)
            {
                IsLoggedIn = false;
                AccountDisplay = "Guest";
                PlanDisplay = Models.StringConstants.Free;
                LimitsDisplay = "5 files";
                return;
            }
            IsLoggedIn = !string.IsNullOrEmpty(account.Email);
            AccountDisplay = account.Email;
            PlanDisplay = account.Plan.ToString();
            var files = account.Limits?.FilesPerConversion ?? 0;
            LimitsDisplay = files < 0 ? "Unlimited" : $"{files} files";
        }

        /// <summary>
        /// Accepts a mix of files and folders. Folders are scanned as in AddFolder but without a
        /// log line, and duplicates are found by exact, case-sensitive path comparison.
        /// </summary>
        [RelayCommand]
        public void AddFiles(string[] paths)
        {
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    var scanned = new FileService().ScanDirectory(path);
                    foreach (var f in scanned)
                    {
                        if (!Files.Any(x => x.FilePath == f.FilePath))
                            Files.Add(f);
                    }
                    TotalFiles = Files.Count;
                    continue;
                }

                // Paths that no longer exist are skipped without a log entry.
                if (!File.Exists(path)) continue;

                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (!ext.Equals(".js", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".jsx", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".mjs", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".cjs", StringComparison.OrdinalIgnoreCase))
                {
                    LogMessages.Add($"Skipped (not JS): {path}");
                    continue;
                }

                if (Files.Any(f => f.FilePath == path)) continue;

                var info = new FileInfo(path);
                Files.Add(new SourceFile
                {
                    FilePath = path,
                    FileName = Path.GetFileName(path),
                    FileSize = info.Length
                });
                LogMessages.Add($"Added: {Path.GetFileName(path)}");
                TotalFiles = Files.Count;
            }
            OnPropertyChanged(nameof(ShowWelcome));
            OnPropertyChanged(nameof(ShowFileList));
            OnPropertyChanged(nameof(SelectedFileCount));
        }

        [RelayCommand]
        public void AddFolder(string path)
        {
            var scanned = new FileService().ScanDirectory(path);
            foreach (var f in scanned)
            {
                if (!Files.Any(x => x.FilePath == f.FilePath))
                    Files.Add(f);
            }
            LogMessages.Add($"Scanned folder: {path} ({scanned.Count} files found)");
            TotalFiles = Files.Count;
            OnPropertyChanged(nameof(ShowWelcome));
            OnPropertyChanged(nameof(ShowFileList));
            OnPropertyChanged(nameof(SelectedFileCount));
        }

        [RelayCommand]
        public void RemoveSelected()
        {
            // Walks backwards so that RemoveAt does not shift the indices still to be visited.
            for (int i = Files.Count - 1; i >= 0; i--)
            {
                if (Files[i].IsSelected)
                {
                    LogMessages.Add($"Removed: {Files[i].FileName}");
                    Files.RemoveAt(i);
                }
            }
            TotalFiles = Files.Count;
            UpdateSelectAll();
            OnPropertyChanged(nameof(ShowWelcome));
            OnPropertyChanged(nameof(ShowFileList));
            OnPropertyChanged(nameof(SelectedFileCount));
        }

        /// <summary>
        /// Writes the backing field instead of the property so that OnSelectAllChanged does not
        /// fire and overwrite every row, then raises the change by hand for bindings. An empty list
        /// counts as all selected.
        /// </summary>
        private void UpdateSelectAll()
        {
            if (Files.Count == 0)
            {
                _selectAll = true;
            }
            else
            {
                _selectAll = Files.All(f => f.IsSelected);
            }
            OnPropertyChanged(nameof(SelectAll));
        }

        /// <summary>
        /// Resets the counters and the log as well as the list; the options and the output folder
        /// are kept.
        /// </summary>
        [RelayCommand]
        public void ClearAll()
        {
            Files.Clear();
            ConvertedCount = 0;
            ErrorCount = 0;
            Progress = 0;
            TotalFiles = 0;
            StatusMessage = "Ready";
            LogMessages.Clear();
            UpdateSelectAll();
            OnPropertyChanged(nameof(ShowWelcome));
            OnPropertyChanged(nameof(ShowFileList));
            OnPropertyChanged(nameof(SelectedFileCount));
        }

        /// <summary>
        /// Selected rows are converted in list order; an empty selection only sets a status
        /// message.
        /// </summary>
        [RelayCommand]
        public async Task ConvertSelected()
        {
            var selected = Files.Where(f => f.IsSelected).ToList();
            if (selected.Count == 0) { StatusMessage = "No files selected."; return; }
            await RunConversions(selected, deepScan: false);
        }

        [RelayCommand]
        public async Task ConvertAll()
        {
            if (Files.Count == 0) { StatusMessage = "No files to convert."; return; }
            // Converts every row whatever its checkbox says, working from a snapshot so that list
            // changes during the run do not affect it.
            await RunConversions(Files.ToList(), deepScan: true);
        }

        /// <summary>
        /// deepScan changes only the wording of the status and log messages; both paths convert
        /// files the same way.
        /// </summary>
        private async Task RunConversions(System.Collections.Generic.List<SourceFile> toConvert, bool deepScan)
        {
            IsConverting = true;
            ConvertedCount = 0;
            ErrorCount = 0;
            Progress = 0;
            // Every file in the batch is reset to Pending first, so rows from an earlier run no
            // longer show Done or Error.
            foreach (var file in toConvert) file.SetStatus(ConversionStatus.Pending);
            StatusMessage = $"Converting {toConvert.Count} files{(deepScan ? " (deep scan)" : "")}...";
            LogMessages.Add(deepScan
                ? $"Deep Scan: Converting {toConvert.Count} files..."
                : $"Converting {toConvert.Count} selected files...");

            var converter = new ConversionService();
            // Options are copied once here, so changing a checkbox during a run affects only the
            // next run.
            var options = new ConversionOptions
            {
                ModuleSystem = ModuleSystem,
                StrictMode = StrictMode,
                GenerateTsConfig = GenerateTsConfig,
                InferTypes = InferTypes,
                HandleJsx = HandleJsx
            };

            // An empty output folder means a converted folder inside the user's temp path.
            var outputDir = string.IsNullOrEmpty(OutputDirectory)
                ? Path.Combine(Path.GetTempPath(), "converted")
                : OutputDirectory;

            try
            {
                Directory.CreateDirectory(outputDir);
            }
            catch (Exception ex)
            {
                // No file can be written, so the run ends here, as ConvertAsync's failures do.
                IsConverting = false;
                StatusMessage = $"Conversion failed: {ex.Message}";
                LogMessages.Add($"  ❌ {outputDir}: {ex.Message}");
                return;
            }

            for (int i = 0; i < toConvert.Count; i++)
            {
                var file = toConvert[i];
                file.SetStatus(ConversionStatus.InProgress);
                LogMessages.Add($"[{i + 1}/{toConvert.Count}] Converting {file.FileName}...");

                try
                {
                    // Each file is awaited in turn on the UI thread's context, so the list,
                    // counters and log update between files.
                    var result = await converter.ConvertFileAsync(
                        file.FilePath!, outputDir, options);

                    // Any result other than Done, including Skipped for a non-JavaScript file, is
                    // counted and shown as an error.
                    if (result.Status == ConversionStatus.Done)
                    {
                        ConvertedCount++;
                        file.SetStatus(ConversionStatus.Done);
                        file.OutputPath = result.OutputPath;
                        file.OutputName = Path.GetFileName(result.OutputPath);
                        LogMessages.Add($"  ✅ {file.FileName} → {result.OutputPath}");
                    }
                    else
                    {
                        ErrorCount++;
                        file.SetStatus(ConversionStatus.Error);
                        LogMessages.Add($"  ❌ {file.FileName}: {result.Error}");
                    }
                }
                catch (Exception ex)
                {
                    // ConvertFileAsync returns most failures inside its result; this catch handles
                    // anything it still throws, so one file cannot end the batch.
                    ErrorCount++;
                    file.SetStatus(ConversionStatus.Error);
                    LogMessages.Add($"  ❌ {file.FileName}: {ex.Message}");
                }

                // Fraction of the batch finished, matching the progress bar's Maximum of 1; for
                // example, after the third of four files it is 0.75.
                Progress = ((i + 1) / (double)toConvert.Count);
            }

            IsConverting = false;
            Progress = 1;
            StatusMessage = $"Done! {ConvertedCount} converted, {ErrorCount} errors.";
            LogMessages.Add($"Conversion complete: {ConvertedCount} succeeded, {ErrorCount} errored.");
        }

        /// <summary>
        /// Copies the saved options and output folder into the bound properties; account data is
        /// handled separately by the window.
        /// </summary>
        public void LoadSavedSettings()
        {
            var settings = AppSettings.Load();
            OutputDirectory = settings.OutputDirectory;
            ModuleSystem = settings.ModuleSystem;
            StrictMode = settings.StrictMode;
            GenerateTsConfig = settings.GenerateTsConfig;
            InferTypes = settings.InferTypes;
            HandleJsx = settings.HandleJsx;
        }
    }
}
