using ConverterWin3.Models;
using ConverterWin3.Services;
using ConverterWin3.ViewModels;

namespace ConverterWin3.Tests;

public class ConversionTests : TestBase
{
    private static string[] Header(params string[] options) =>
        ["// Converted from JavaScript", .. options.Select(o => $"// {o}: enabled"), ""];

    [Fact]
    public async Task Deep_scan_selected_then_all_writes_typescript_and_counts_failures()
    {
        var dir = NewFolder();
        var output = NewFolder();
        var vm = new MainViewModel { OutputDirectory = output, StrictMode = true, GenerateTsConfig = true };
        vm.AddFilesCommand.Execute(new[]
        {
            WriteFile(dir, "app.mjs", "export const a = 1;"),
            WriteFile(dir, "View.jsx", "export default () => <div/>;"),
            WriteFile(dir, "gone.js", "x")
        });
        File.Delete(Path.Combine(dir, "gone.js"));
        vm.Files[2].IsSelected = false;

        await vm.ConvertSelectedCommand.ExecuteAsync(null);

        Assert.Equal([.. Header("Strict mode"), "export const a = 1;"], File.ReadAllLines(Path.Combine(output, "app.ts")));
        Assert.True(File.Exists(Path.Combine(output, "View.tsx")));
        var tsconfig = File.ReadAllText(Path.Combine(output, "tsconfig.json"));
        Assert.Contains("\"strict\": true", tsconfig);
        // Values tsc accepts with both options off, and the output folder's own files included.
        Assert.Contains("\"moduleResolution\": \"node10\"", tsconfig);
        Assert.Contains("\"jsx\": \"preserve\"", tsconfig);
        Assert.Contains("\"include\": [\"**/*\"]", tsconfig);
        Assert.Equal("View.tsx", vm.Files[1].OutputName);
        Assert.Equal(ConversionStatus.Pending, vm.Files[2].Status);
        Assert.Equal((2, 0, 1.0), (vm.ConvertedCount, vm.ErrorCount, vm.Progress));

        vm.ModuleSystem = true;
        await vm.ConvertAllCommand.ExecuteAsync(null);

        var component = Path.Combine(output, "src", "components", "app.ts");
        Assert.Equal([.. Header("Module system", "Strict mode"), "export const a = 1;"], File.ReadAllLines(component));
        Assert.Equal(component, vm.Files[0].OutputPath);
        Assert.Equal(ConversionStatus.Error, vm.Files[2].Status);
        Assert.Equal((2, 1), (vm.ConvertedCount, vm.ErrorCount));

        // A second app.* would overwrite app.ts: it fails and the first output stays.
        vm.AddFilesCommand.Execute(new[] { WriteFile(dir, "lib/app.js", "other") });
        await vm.ConvertAllCommand.ExecuteAsync(null);
        Assert.Equal(ConversionStatus.Error, vm.Files[3].Status);
        Assert.Equal("export const a = 1;", File.ReadAllLines(component).Last());

        // An output folder that can't be made ends the run with the reason.
        vm.OutputDirectory = Path.Combine(dir, "app.mjs", "out");
        await vm.ConvertAllCommand.ExecuteAsync(null);
        Assert.False(vm.IsConverting);
        Assert.StartsWith("Conversion failed: ", vm.StatusMessage);
    }

    [Fact]
    public async Task Convert_through_the_engine_extracts_results_and_saves_options()
    {
        var dir = NewFolder();
        var output = NewFolder();
        var vm = new MainViewModel { OutputDirectory = output, InferTypes = true, HandleJsx = true };
        vm.AddFilesCommand.Execute(new[]
        {
            WriteFile(dir, "app.js", "const a = 1;"),
            WriteFile(dir, "View.jsx", "export default () => <div/>;")
        });

        await vm.ConvertCommand.ExecuteAsync(null);

        Assert.Equal("Results", vm.CurrentPage);
        Assert.Equal([.. Header("Type inference", "JSX handling"), "const a = 1;"], File.ReadAllLines(Path.Combine(output, "app.ts")));
        Assert.Equal([.. Header("Type inference", "JSX handling"), "export default () => <div/>;"],
            File.ReadAllLines(Path.Combine(output, "View.tsx")));
        Assert.All(vm.Files, f => Assert.Equal(ConversionStatus.Done, f.Status));
        Assert.Equal((2, 0, 1.0), (vm.ConvertedCount, vm.ErrorCount, vm.Progress));
        var saved = AppSettings.Load();
        Assert.Equal(output, saved.OutputDirectory);
        Assert.True(saved.InferTypes && saved.HandleJsx);

        // Two files of one name would share one output: the run is refused and app.ts stays.
        vm.AddFilesCommand.Execute(new[] { WriteFile(dir, "lib/app.js", "other") });
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.StartsWith("Two selected files are named app.js", vm.StatusMessage);
        Assert.Equal("const a = 1;", File.ReadAllLines(Path.Combine(output, "app.ts")).Last());
    }

    [Fact]
    public async Task Convert_refuses_what_the_plan_or_the_form_does_not_allow()
    {
        var dir = NewFolder();
        var vm = new MainViewModel();
        var files = Enumerable.Range(1, 6).Select(i => WriteFile(dir, $"f{i}.js", new string('x', 300_000))).ToArray();
        vm.AddFilesCommand.Execute(files);

        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.Equal("Please select files and output directory first.", vm.StatusMessage);

        var account = new AccountInfo { Plan = new() { DisplayName = "Free" } };
        account.Limits = new() { FilesPerConversion = 5, MaxUploadBytes = 1_048_576, MaxFileSizeBytes = 204_800 };
        vm.SetAccount(account, "token");
        vm.OutputDirectory = NewFolder();
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.StartsWith("Your Free plan allows 5 files. You have 6 selected.", vm.StatusMessage);

        vm.Files[0].IsSelected = vm.Files[1].IsSelected = false;
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.StartsWith("Total size exceeds your Free plan limit (1 MB).", vm.StatusMessage);

        account.Limits.MaxUploadBytes = 10_000_000;
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.Equal("A file exceeds the per-file limit (200 KB) for your Free plan.", vm.StatusMessage);
        Assert.Equal("FileSelection", vm.CurrentPage);
        Assert.Empty(Directory.GetFiles(vm.OutputDirectory));
    }

    [Fact]
    public async Task Engine_failures_carry_their_reason()
    {
        var bad = WriteFile(NewFolder(), "crash.js", "console.error('no engine here'); process.exit(3);");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new Helpers.NodeProcessManager().StartAsync(bad));
        Assert.Contains("exited with code 3", error.Message);
        Assert.Contains("no engine here", error.Message);

        using var engine = await StartStubAsync("ConversionEngine", "dist", "index.js");
        var refused = await Assert.ThrowsAsync<Exception>(
            () => new NodeEngineService(engine.Port).ConvertBatchAsync([1, 2, 3], new ConversionOptions()));
        Assert.Contains("HTTP 400", refused.Message);
    }
}
