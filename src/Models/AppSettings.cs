/*
 * Stores the user's conversion options and sign-in details as indented JSON in settings.json,
 * inside a BrowserJSConverter folder under the roaming application data folder. Every Load returns
 * a fresh instance read from disk, so callers change that instance and call Save, which writes the
 * whole file back.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConverterWin3.Models;

public class AppSettings
{
    public string OutputDirectory { get; set; } = "";
    public bool ModuleSystem { get; set; } = false;
    public bool StrictMode { get; set; } = false;
    public bool GenerateTsConfig { get; set; } = false;
    public bool InferTypes { get; set; } = false;
    public bool HandleJsx { get; set; } = false;

    // Authentication
    public string? Token { get; set; }
    public string? Email { get; set; }
    public bool SkipAuth { get; set; }
    // The account service's address; pointed at a stand-in on this machine for tries and tests.
    public string AccountServiceUrl { get; set; } = "https://api.accounts.example";

    [JsonIgnore]
    private static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrowserJSConverter",
            "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding a literal JSON null, gives default
    /// settings instead of an exception.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch { }

        return new AppSettings { OutputDirectory = "" };
    }

    /// <summary>
    /// Creates the settings folder on the first save; write failures are ignored.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public void ClearCredentials()
    {
        Token = null;
        Email = null;
        SkipAuth = false;
        Save();
    }
}
