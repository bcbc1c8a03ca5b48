/*
 * Shapes of the account JSON returned by the sign-in and account endpoints, mapped by explicit
 * snake_case property names. Plan and Limits start as empty objects, so a response without those
 * sections still gives non-null values. The view model shows a negative FilesPerConversion as
 * Unlimited, and FileSize stays an unparsed string. MaxFiles, MaxUploadBytes and MaxFileSizeBytes
 * read the limits for the conversion checks; -1 files is unlimited.
 */
using System.Text.Json.Serialization;

namespace ConverterWin3.Models;

public class AccountInfo
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("plan")]
    public AccountPlan Plan { get; set; } = new();

    [JsonPropertyName("limits")]
    public AccountLimits Limits { get; set; } = new();

    public int MaxFiles => Limits.FilesPerConversion;
    public long MaxUploadBytes => Limits.MaxUploadBytes;
    public long MaxFileSizeBytes => Limits.MaxFileSizeBytes;
}

public class AccountPlan
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("has_jsx")]
    public bool HasJsx { get; set; }

    [JsonPropertyName("has_strict")]
    public bool HasStrict { get; set; }

    [JsonPropertyName("has_deep_scan")]
    public bool HasDeepScan { get; set; }

    /// <summary>
    /// The plan's label, as messages name it: the display name, else the name, else Free.
    /// </summary>
    public override string ToString() => DisplayName ?? Name ?? StringConstants.Free;
}

public class AccountLimits
{
    [JsonPropertyName("files_per_conversion")]
    public int FilesPerConversion { get; set; }

    [JsonPropertyName("file_size")]
    public string? FileSize { get; set; }

    [JsonPropertyName("max_upload_bytes")]
    public long MaxUploadBytes { get; set; }

    [JsonPropertyName("max_file_size_bytes")]
    public long MaxFileSizeBytes { get; set; }
}
