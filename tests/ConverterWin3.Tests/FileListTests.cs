using ConverterWin3.ViewModels;

namespace ConverterWin3.Tests;

public class FileListTests : TestBase
{
    [Fact]
    public void AddFiles_adds_javascript_logs_others_and_ignores_repeats()
    {
        var dir = NewFolder();
        var js = WriteFile(dir, "app.js", "let a = 1;");
        var jsx = WriteFile(dir, "View.JSX", "<div/>");
        var txt = WriteFile(dir, "notes.txt", "notes");
        var vm = new MainViewModel();

        vm.AddFilesCommand.Execute(new[] { js, txt, jsx, js });

        Assert.Equal(new[] { "app.js", "View.JSX" }, vm.Files.Select(f => f.FileName));
        Assert.Equal(2, vm.TotalFiles);
        Assert.Contains($"Skipped (not JS): {txt}", vm.LogMessages);
        Assert.True(vm.ShowFileList);
    }

    [Fact]
    public void AddFolder_skips_node_modules_build_folders_and_empty_files()
    {
        var dir = NewFolder();
        WriteFile(dir, "app.js", "let a = 1;");
        WriteFile(dir, "lib/util.cjs", "module.exports = 1;");
        WriteFile(dir, "node_modules/pkg/index.js", "x");
        WriteFile(dir, "dist/bundle.js", "x");
        WriteFile(dir, "empty.js", "");
        WriteFile(dir, "readme.md", "x");
        var vm = new MainViewModel();

        vm.AddFolderCommand.Execute(dir);
        vm.AddFolderCommand.Execute(dir);

        Assert.Equal(new[] { "app.js", "util.cjs" }, vm.Files.Select(f => f.FileName).Order());
        Assert.Equal(2, vm.TotalFiles);
        Assert.Contains($"Scanned folder: {dir} (2 files found)", vm.LogMessages);
    }

    [Fact]
    public void Remove_selected_and_clear_keep_the_count_and_select_all_right()
    {
        var dir = NewFolder();
        var vm = new MainViewModel();
        vm.AddFilesCommand.Execute(new[] { "a.js", "b.js", "c.js" }.Select(n => WriteFile(dir, n, "x")).ToArray());

        var kept = vm.Files[1];
        kept.IsSelected = false;
        vm.ToggleSelectionCommand.Execute(kept);
        Assert.False(vm.SelectAll);
        Assert.Equal(2, vm.SelectedFileCount);

        vm.RemoveSelectedCommand.Execute(null);
        Assert.Equal(new[] { kept }, vm.Files);
        Assert.Equal(1, vm.TotalFiles);
        Assert.False(vm.SelectAll);

        vm.ClearAllCommand.Execute(null);
        Assert.Empty(vm.Files);
        Assert.Equal(0, vm.TotalFiles);
        Assert.True(vm.SelectAll);
        Assert.True(vm.ShowWelcome);

        vm.SelectAll = false;
        vm.AddFilesCommand.Execute(new[] { Path.Combine(dir, "a.js") });
        vm.ClearFilesCommand.Execute(null);
        Assert.Equal(0, vm.TotalFiles);
        Assert.True(vm.SelectAll);
    }
}
