/*
 * JSON-bound classes for version manifests, version metadata, library downloads and rules, asset
 * indexes and logging configuration, each property mapped by its JsonPropertyName. Required
 * strings and objects default to empty values, so absent fields do not leave nulls. Optional
 * sections such as natives, rules, extract, classifiers and logging stay null when missing.
 */
using System.Text.Json.Serialization;

namespace TelleLor.Infrastructure.Minecraft;

internal sealed class VersionManifest
{
    [JsonPropertyName("versions")]
    public List<VersionReference> Versions { get; set; } = [];
}

internal sealed class VersionReference
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("sha1")]
    public string Sha1 { get; set; } = string.Empty;
}

internal sealed class VersionMetadata
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("mainClass")]
    public string MainClass { get; set; } = string.Empty;

    [JsonPropertyName("minecraftArguments")]
    public string MinecraftArguments { get; set; } = string.Empty;

    [JsonPropertyName("assets")]
    public string Assets { get; set; } = string.Empty;

    [JsonPropertyName("assetIndex")]
    public AssetIndexReference AssetIndex { get; set; } = new();

    [JsonPropertyName("downloads")]
    public VersionDownloads Downloads { get; set; } = new();

    [JsonPropertyName("libraries")]
    public List<LibraryMetadata> Libraries { get; set; } = [];

    [JsonPropertyName("logging")]
    public LoggingMetadata? Logging { get; set; }
}

internal sealed class VersionDownloads
{
    [JsonPropertyName("client")]
    public DownloadInfo Client { get; set; } = new();
}

/// <summary>
/// Inherits url, sha1, size and path from DownloadInfo and adds the index id.
/// </summary>
internal sealed class AssetIndexReference : DownloadInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// Size stays 0 when absent, and Path stays null unless the JSON supplies it.
/// </summary>
internal class DownloadInfo
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("sha1")]
    public string Sha1 { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }
}

internal sealed class LibraryMetadata
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("downloads")]
    public LibraryDownloads Downloads { get; set; } = new();

    [JsonPropertyName("natives")]
    public Dictionary<string, string>? Natives { get; set; }

    /// <summary>
    /// A null or empty list makes LibraryRuleEvaluator allow the library unconditionally.
    /// </summary>
    [JsonPropertyName("rules")]
    public List<LibraryRule>? Rules { get; set; }

    [JsonPropertyName("extract")]
    public LibraryExtract? Extract { get; set; }
}

internal sealed class LibraryDownloads
{
    [JsonPropertyName("artifact")]
    public DownloadInfo? Artifact { get; set; }

    [JsonPropertyName("classifiers")]
    public Dictionary<string, DownloadInfo>? Classifiers { get; set; }
}

internal sealed class LibraryRule
{
    /// <summary>
    /// An absent action deserializes as "disallow", so a matching rule with no action rejects the
    /// library. Comparison ignores case.
    /// </summary>
    [JsonPropertyName("action")]
#pragma warning disable CA1720
    public string Action { get; set; } = "disallow";
#pragma warning restore CA1720

    [JsonPropertyName("os")]
    public RuleOperatingSystem? Os { get; set; }

    /// <summary>
    /// Any non-empty feature map makes the rule never match during evaluation.
    /// </summary>
    [JsonPropertyName("features")]
    public Dictionary<string, bool>? Features { get; set; }
}

internal sealed class RuleOperatingSystem
{
    /// <summary>
    /// Name is compared case-insensitively with the platform OS name as a whole string, whereas
    /// Arch and Version are treated as regex patterns.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("arch")]
    public string? Arch { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}

internal sealed class LibraryExtract
{
    [JsonPropertyName("exclude")]
    public List<string>? Exclude { get; set; }
}

internal sealed class AssetIndex
{
    /// <summary>
    /// Defaults to an empty map, so an index without an objects field yields no assets instead of
    /// null.
    /// </summary>
    [JsonPropertyName("objects")]
    public Dictionary<string, AssetObject> Objects { get; set; } = [];
}

internal sealed class AssetObject
{
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

internal sealed class LoggingMetadata
{
    [JsonPropertyName("client")]
    public LoggingClient? Client { get; set; }
}

internal sealed class LoggingClient
{
    [JsonPropertyName("argument")]
    public string Argument { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public DownloadInfo File { get; set; } = new();
}
