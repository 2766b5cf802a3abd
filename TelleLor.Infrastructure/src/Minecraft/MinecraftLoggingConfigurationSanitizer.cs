using System.Text.RegularExpressions;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// Writes a copy of the game's log4j configuration whose message patterns never expand lookups;
/// the downloaded file stays as it is, so its hash still matches the metadata.
/// </summary>
internal static partial class MinecraftLoggingConfigurationSanitizer
{
    public static void CreateSafeCopy(string sourcePath, string destinationPath)
    {
        var configuration = File.ReadAllText(sourcePath);
        // %m, %msg and %message all print the message; each becomes %msg{nolookups}. A pattern
        // that already carries options is left alone, so the copy is the same on every run.
        var sanitized = MessagePattern().Replace(configuration, "%msg{nolookups}");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        File.WriteAllText(destinationPath, sanitized);
    }

    [GeneratedRegex("%(?:message|msg|m)(?![A-Za-z{])")]
    private static partial Regex MessagePattern();
}
