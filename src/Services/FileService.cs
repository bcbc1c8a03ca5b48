/*
 * Finds JavaScript files under a folder and turns them into list entries. ScanDirectory calls
 * ScanJsFiles, which walks the tree through ScanRecursive, then drops duplicate paths, folders and
 * empty files before building SourceFile objects. ScanAllFiles is a separate walk that lists every
 * file whose path does not contain node_modules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConverterWin3.Models;

namespace ConverterWin3.Services;

public class ScanResult
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
}

public class FileService
{
    private static readonly HashSet<string> DefaultExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".js", ".jsx", ".mjs", ".cjs"
    };

    /// <summary>
    /// Paths are deduplicated ignoring case, and zero-byte files never reach the list, so a folder
    /// holding only empty .js files reports 0 files found.
    /// </summary>
    public List<SourceFile> ScanDirectory(string path)
    {
        var jsScan = ScanJsFiles(path);

        var merged = new Dictionary<string, ScanResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in jsScan) merged[f.Path] = f;

        var results = new List<SourceFile>();
        foreach (var (filePath, result) in merged)
        {
            if (Directory.Exists(filePath)) continue;
            var fileName = Path.GetFileName(filePath);
            if (result.Size == 0 || string.IsNullOrEmpty(fileName)) continue;
            results.Add(new SourceFile { FilePath = filePath, FileName = fileName, FileSize = result.Size });
        }
        return results;
    }

    /// <summary>
    /// Returns an empty list for a missing folder. Results keep the order of the walk: each
    /// directory's files come before those of its subfolders.
    /// </summary>
    public List<ScanResult> ScanJsFiles(string path)
    {
        var results = new List<ScanResult>();
        if (!Directory.Exists(path)) return results;
        try { ScanRecursive(path, results, DefaultExts); } catch { }
        return results;
    }

    public List<ScanResult> ScanAllFiles(string path)
    {
        var results = new List<ScanResult>();
        if (!Directory.Exists(path)) return results;
        try
        {
            // Folders that can't be read are passed over; the walk goes on with the rest.
            foreach (var file in Directory.EnumerateFiles(path, "*.*",
                new EnumerationOptions { RecurseSubdirectories = true, MatchType = MatchType.Win32, AttributesToSkip = 0 }))
            {
                try
                {
                    var info = new FileInfo(file);
                    // The node_modules test is a substring match on the full path, so it also
                    // skips a file named mynode_modules.js and everything inside such a folder.
                    if (!info.Exists || info.FullName.Contains("node_modules", StringComparison.OrdinalIgnoreCase))
                        continue;
                    results.Add(new ScanResult { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
        }
        catch { }
        return results;
    }

    /// <summary>
    /// Runs one enumeration per extension in each directory, so results are grouped by extension
    /// within a folder. An exception stops only the rest of the directory where it happened, and a
    /// failure on a single file skips just that file.
    /// </summary>
    private void ScanRecursive(string dir, List<ScanResult> results, HashSet<string> exts)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*.js"))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.Exists) results.Add(new ScanResult { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
            foreach (var file in Directory.EnumerateFiles(dir, "*.jsx"))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.Exists) results.Add(new ScanResult { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
            foreach (var file in Directory.EnumerateFiles(dir, "*.mjs"))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.Exists) results.Add(new ScanResult { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
            foreach (var file in Directory.EnumerateFiles(dir, "*.cjs"))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.Exists) results.Add(new ScanResult { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var name = Path.GetFileName(sub);
                // Folder names are matched exactly and case-sensitively, so build is skipped but
                // Build is scanned.
                if (name is "node_modules" or ".git" or "dist" or "build" or "out" or ".next" or ".nuxt"
                    or "bin" or ".vs" or ".vscode" or ".idea" or "sample-app")
                    continue;
                ScanRecursive(sub, results, exts);
            }
        }
        catch { }
    }
}
