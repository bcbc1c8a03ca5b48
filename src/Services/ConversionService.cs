/*
 * Writes one TypeScript file per JavaScript input into the chosen output folder and, when asked, a
 * shared tsconfig.json. ConvertFileAsync checks the input and works out the output name and folder
 * from the options. It then writes a header of option comments followed by the unchanged source,
 * and reports success, skip or failure in a ConversionResult instead of throwing. The same options
 * object drives both the header lines and the tsconfig values.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ConverterWin3.Models;

namespace ConverterWin3.Services;

public class ConversionOptions
{
    public bool ModuleSystem { get; set; }
    public bool StrictMode { get; set; }
    public bool GenerateTsConfig { get; set; }
    public bool InferTypes { get; set; }
    public bool HandleJsx { get; set; }

    public static ConversionOptions FromSettings(AppSettings s) => new()
    {
        ModuleSystem = s.ModuleSystem,
        StrictMode = s.StrictMode,
        GenerateTsConfig = s.GenerateTsConfig,
        InferTypes = s.InferTypes,
        HandleJsx = s.HandleJsx
    };
}

/// <summary>
/// OriginalSize and OutputSize count characters of the text read and written, not bytes on disk.
/// </summary>
public class ConversionResult
{
    public string? InputPath { get; set; }
    public string? OutputPath { get; set; }
    public ConversionStatus Status { get; set; }
    public string? Error { get; set; }
    public int OriginalSize { get; set; }
    public int OutputSize { get; set; }
}

public class ConversionService
{
    // The outputs this converter has written; RunConversions makes one converter a run.
    private readonly HashSet<string> _written = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exceptions from reading, creating folders or writing are caught and returned as an Error
    /// result that carries the exception message.
    /// </summary>
    public async Task<ConversionResult> ConvertFileAsync(
        string inputPath,
        string outputDir,
        ConversionOptions options)
    {
        var result = new ConversionResult { InputPath = inputPath };

        try
        {
            if (!File.Exists(inputPath))
            {
                result.Error = "File not found.";
                result.Status = ConversionStatus.Error;
                return result;
            }

            // The file is read before the extension check, so a read failure is reported as Error
            // rather than Skipped, even for a non-JavaScript input.
            var source = await File.ReadAllTextAsync(inputPath);
            result.OriginalSize = source.Length;

            // Lowercasing makes the .jsx test below match any casing: App.JSX becomes App.tsx,
            // while .js, .mjs and .cjs all become .ts.
            var ext = Path.GetExtension(inputPath).ToLowerInvariant();
            if (!ext.Equals(".js", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".jsx", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".mjs", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".cjs", StringComparison.OrdinalIgnoreCase))
            {
                result.Error = "Not a JavaScript file.";
                result.Status = ConversionStatus.Skipped;
                return result;
            }

            // Determine output path
            var relativeName = Path.GetFileNameWithoutExtension(inputPath);
            var outputExt = ext is ".jsx" ? ".tsx" : ".ts";

            // If module system, output to components subdir
            string finalOutputDir;
            // For example, C:\src\App.jsx with ModuleSystem on and outputDir D:\out is written to
            // D:\out\src\components\App.tsx; with ModuleSystem off it goes to D:\out\App.tsx.
            if (options.ModuleSystem)
            {
                finalOutputDir = Path.Combine(outputDir, "src", "components");
            }
            else
            {
                finalOutputDir = outputDir;
            }

            Directory.CreateDirectory(finalOutputDir);
            var outputPath = Path.Combine(finalOutputDir, relativeName + outputExt);
            // Two inputs of one base name, such as app.js and lib/app.mjs, would share an output.
            if (!_written.Add(outputPath))
            {
                result.Error = $"{Path.GetFileName(outputPath)} was already written from another file.";
                result.Status = ConversionStatus.Error;
                return result;
            }

            // Actually convert
            var converted = ConvertSource(source, inputPath, options);
            result.OutputSize = converted.Length;

            await File.WriteAllTextAsync(outputPath, converted);

            // Write tsconfig if requested
            if (options.GenerateTsConfig)
            {
                // The tsconfig goes in outputDir itself, not in the components subfolder. An
                // existing one is never overwritten, so the first file converted with this option
                // sets its content for all later runs into that folder.
                var tsconfig = GenerateTsConfig(options);
                var tsconfigPath = Path.Combine(outputDir, "tsconfig.json");
                if (!File.Exists(tsconfigPath))
                    await File.WriteAllTextAsync(tsconfigPath, tsconfig);
            }

            result.OutputPath = outputPath;
            result.Status = ConversionStatus.Done;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            result.Status = ConversionStatus.Error;
        }

        return result;
    }

    /// <summary>
    /// Returns the source unchanged behind a header. For example, with StrictMode and HandleJsx on,
    /// the output starts with the Converted from JavaScript line, then the strict mode line, the
    /// JSX line and a blank line, followed by the original text.
    /// </summary>
    private string ConvertSource(string source, string inputPath, ConversionOptions options)
    {
        var result = new System.Text.StringBuilder();

        // Header
        result.AppendLine("// Converted from JavaScript");
        if (options.ModuleSystem)
            result.AppendLine("// Module system: enabled");
        if (options.StrictMode)
            result.AppendLine("// Strict mode: enabled");
        if (options.InferTypes)
            result.AppendLine("// Type inference: enabled");
        if (options.HandleJsx)
            result.AppendLine("// JSX handling: enabled");
        result.AppendLine();

        result.Append(source);

        return result.ToString();
    }

    /// <summary>
    /// Builds the JSON text by hand. The options switch module, moduleResolution, jsx, strict and
    /// resolveJsonModule and include; every other setting is fixed.
    /// </summary>
    private static string GenerateTsConfig(ConversionOptions options)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"compilerOptions\": {");
        sb.AppendLine("    \"target\": \"ES2022\",");
        sb.AppendLine($"    \"module\": \"{(options.ModuleSystem ? "ESNext" : "None")}\",");
        sb.AppendLine($"    \"moduleResolution\": \"{(options.ModuleSystem ? "bundler" : "node10")}\",");
        sb.AppendLine($"    \"jsx\": \"{(options.HandleJsx ? "react-jsx" : "preserve")}\",");
        sb.AppendLine($"    \"strict\": {(options.StrictMode ? "true" : "false")},");
        sb.AppendLine("    \"esModuleInterop\": true,");
        sb.AppendLine("    \"skipLibCheck\": true,");
        sb.AppendLine($"    \"resolveJsonModule\": {(options.ModuleSystem ? "true" : "false")},");
        sb.AppendLine("    \"isolatedModules\": true,");
        sb.AppendLine("    \"declaration\": false");
        sb.AppendLine("  },");
        sb.AppendLine($"  \"include\": [\"{(options.ModuleSystem ? "src/" : "")}**/*\"],");
        sb.AppendLine("  \"exclude\": [\"node_modules\"]");
        sb.AppendLine("}");
        return sb.ToString();
    }
}
