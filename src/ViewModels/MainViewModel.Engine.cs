/*
 * Holds the state behind the conversion window: the chosen files, the conversion options, the
 * account limits and the progress counters, all exposed as observable properties for binding.
 * Files come in through AddFiles or AddFolder, are kept unique by path string, and are later
 * filtered by their IsSelected flag. ConvertAsync checks the selection against the account's
 * limits, starts a local engine process, zips the selected files, sends the bytes to the engine
 * and extracts the returned archive into OutputDirectory. Options go through AppSettings, which is
 * reloaded before the write so that the saved sign-in and other fields set elsewhere are kept.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ConverterWin3.Helpers;
using ConverterWin3.Models;
using ConverterWin3.Services;

namespace ConverterWin3.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created fresh for each conversion in ConvertAsync, then disposed and set back to null in its
    /// finally block, so it is null between runs.
    /// </summary>
    private NodeProcessManager? _processManager;
    /// <summary>
    /// Built from the port the process manager reports after it starts, and replaced on every run.
    /// </summary>
    private IConversionEngineService? _engineService;

    [ObservableProperty] private string _statusMessage = "Ready. Add files or folders to begin.";
    [ObservableProperty] private string _outputDirectory = string.Empty;
    [ObservableProperty] private string _currentPage = "FileSelection";

    /// <summary>
    /// These computed properties have no backing field, so the toolkit raises no change for them;
    /// each method that changes Files or CurrentPage raises them itself.
    /// </summary>
    public bool ShowWelcome => Files.Count == 0 && CurrentPage == "FileSelection";
    public bool ShowFileList => Files.Count > 0 && CurrentPage == "FileSelection";
    /// <summary>
    /// Recounted on every read, and refreshed in the view only when a method here raises it: after
    /// add, clear, remove and select-all.
    /// </summary>
    public int SelectedFileCount => Files.Count(f => f.IsSelected);

    public void SaveSettings()
    {
        // Loading first keeps the stored email and token that the sign-in wrote.
        var s = AppSettings.Load();
        s.OutputDirectory = OutputDirectory;
        s.ModuleSystem = ModuleSystem;
        s.StrictMode = StrictMode;
        s.GenerateTsConfig = GenerateTsConfig;
        s.InferTypes = InferTypes;
        s.HandleJsx = HandleJsx;
        s.Save();
    }

    [RelayCommand]
    private void ClearFiles()
    {
        Files.Clear();
        TotalFiles = 0;
        UpdateSelectAll();
        StatusMessage = "Ready. Add files or folders to begin.";
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowFileList));
        OnPropertyChanged(nameof(SelectedFileCount));
    }

    /// <summary>
    /// Generated hook that runs after CurrentPage changes; the page-dependent flags need a manual
    /// notification.
    /// </summary>
    partial void OnCurrentPageChanged(string value)
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowFileList));
    }

    /// <summary>
    /// Runs only when SelectAll is set through its generated property, and pushes the new value
    /// to every row.
    /// </summary>
    partial void OnSelectAllChanged(bool value)
    {
        foreach (var f in Files)
            f.IsSelected = value;
        OnPropertyChanged(nameof(SelectedFileCount));
    }

    [RelayCommand]
    private void NavigateTo(string page)
    {
        CurrentPage = page;
    }

    [RelayCommand]
    private async Task ConvertAsync()
    {
        if (Files.Count == 0 || string.IsNullOrEmpty(OutputDirectory))
        {
            StatusMessage = "Please select files and output directory first.";
            return;
        }

        // Only ticked files continue; the limit checks, the archive and the counters all use this
        // snapshot.
        var selectedFiles = Files.Where(f => f.IsSelected).ToList();

        // Check file count, total size and per-file size limits before sending to engine
        if (Account is not null)
        {
            // The checks run only while an account is set. MaxFiles of -1 means no count limit;
            // for example, MaxFiles 5 with 6 files selected stops here.
            if (Account.MaxFiles != -1 && selectedFiles.Count > Account.MaxFiles)
            {
                StatusMessage = $"Your {Account.Plan} plan allows {Account.MaxFiles} files. You have {selectedFiles.Count} selected. Upgrade at plans.example";
                return;
            }
            // The sum uses the sizes recorded when the files were added, not sizes read again from
            // disk.
            var totalSize = selectedFiles.Sum(f => f.FileSize);
            if (totalSize > Account.MaxUploadBytes)
            {
                var mb = Account.MaxUploadBytes / 1024.0 / 1024.0;
                StatusMessage = $"Total size exceeds your {Account.Plan} plan limit ({mb:F0} MB). Upgrade at plans.example";
                return;
            }
            // DefaultIfEmpty(0) keeps Max from throwing when the selection is empty.
            var maxFile = selectedFiles.Select(f => f.FileSize).DefaultIfEmpty(0).Max();
            if (maxFile > Account.MaxFileSizeBytes)
            {
                var kb = Account.MaxFileSizeBytes / 1024.0;
                StatusMessage = $"A file exceeds the per-file limit ({kb:F0} KB) for your {Account.Plan} plan.";
                return;
            }
        }

        // The archive names each file by its name alone, so two of one name would share an output.
        var repeated = selectedFiles.GroupBy(f => f.FileName, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (repeated is not null)
        {
            StatusMessage = $"Two selected files are named {repeated.Key}; convert them in separate runs.";
            return;
        }

        // Counters are reset and the page is switched before the first await, so the view shows
        // the progress page during startup.
        IsConverting = true;
        Progress = 0;
        TotalFiles = selectedFiles.Count;
        ConvertedCount = 0;
        ErrorCount = 0;
        LogMessages.Clear();
        CurrentPage = "Progress";

        // Named before the try, so that the finally block deletes them whatever happens.
        var tempZip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
        var resultZipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
        try
        {
            Log("Starting conversion engine...");

            _processManager = new NodeProcessManager();

            // Find engine path
            var enginePath = FindEnginePath();
            // The early return still runs the finally block, so the process is disposed and
            // IsConverting is cleared, while the page stays on Progress.
            if (enginePath is null)
            {
                Log("ERROR: ConversionEngine not found. Build it first with 'npm run build' in ConversionEngine/");
                StatusMessage = "Engine not found";
                return;
            }

            await _processManager.StartAsync(enginePath);
            // The port is read only after StartAsync completes, and the service targets that port.
            _engineService = new NodeEngineService(_processManager.Port);

            Log($"Engine started on port {_processManager.Port}");

            // Create zip of selected files
            // The archive must be disposed before its bytes are read, because the zip's central
            // directory is written on dispose.
            using (var stream = new FileStream(tempZip, FileMode.Create))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var file in selectedFiles)
                {
                    archive.CreateEntryFromFile(file.FilePath, file.FileName);
                }
            }

            Log($"Created batch archive with {selectedFiles.Count} files");

            // Send to engine
            var zipData = await File.ReadAllBytesAsync(tempZip);
            Log("Sending to conversion engine...");

            var options = new ConversionOptions
            {
                ModuleSystem = ModuleSystem,
                StrictMode = StrictMode,
                GenerateTsConfig = GenerateTsConfig,
                InferTypes = InferTypes,
                HandleJsx = HandleJsx
            };

            // The engine answers with a whole zip archive, which is extracted into the output
            // folder below.
            var resultZip = await _engineService.ConvertBatchAsync(zipData, options);

            Log("Conversion complete. Extracting results...");

            // Extract results
            Directory.CreateDirectory(OutputDirectory);
            await File.WriteAllBytesAsync(resultZipPath, resultZip);
            // overwriteFiles: true replaces output files of the same names left by an earlier run.
            ZipFile.ExtractToDirectory(resultZipPath, OutputDirectory, overwriteFiles: true);

            // Every selected file is marked Done once extraction succeeds. With 3 files, Progress
            // steps through a third, two thirds and 1, and the loop never divides when the selection
            // is empty.
            foreach (var file in selectedFiles)
            {
                file.SetStatus(ConversionStatus.Done);
                ConvertedCount++;
                Progress = (double)ConvertedCount / TotalFiles;
            }

            Log($"Successfully converted {ConvertedCount} files to {OutputDirectory}");
            StatusMessage = $"Conversion complete! {ConvertedCount} files converted.";

            CurrentPage = "Results";
            // Options are saved only after a successful run.
            SaveSettings();
        }
        catch (Exception ex)
        {
            // Any failure ends up here and the page stays on Progress; ErrorCount counts failed
            // runs, not files.
            Log($"ERROR: {ex.Message}");
            StatusMessage = $"Conversion failed: {ex.Message}";
            ErrorCount++;
        }
        finally
        {
            // Runs on success, on failure and on the early return.
            _processManager?.Dispose();
            _processManager = null;
            IsConverting = false;
            // Cleanup
            File.Delete(tempZip);
            File.Delete(resultZipPath);
        }
    }

    private string? FindEnginePath()
    {
        // Check common locations
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "Assets", "ConversionEngine", "dist", "index.js"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "ConversionEngine", "dist", "index.js"),
            @"D:\Projects\Converter\ConversionEngine\dist\index.js"
        ];

        // The first existing candidate wins, in order: the bundled asset under the app folder,
        // then a path five levels above the base directory, then the fixed absolute path; the
        // result is null if none exists.
        return candidates.FirstOrDefault(File.Exists);
    }

    private void Log(string message)
    {
        // Local time, to the second, prefixed to each log line.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        LogMessages.Add($"[{timestamp}] {message}");
    }
}
