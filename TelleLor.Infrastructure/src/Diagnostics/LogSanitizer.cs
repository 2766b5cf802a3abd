/*
 * Redacts personal data from log text by passing it through a fixed chain of replacements. The
 * chain handles "Setting user:" line tails, the current username as a whole word, Windows profile
 * paths, email addresses, then Unix home paths. Each step works on the previous step's output.
 */
using System.Text.RegularExpressions;

namespace TelleLor.Infrastructure.Diagnostics;

public static partial class LogSanitizer
{
    public static string Sanitize(string input, string currentUsername)
    {
        // Without this, the bare header would gain a username placeholder from the line redaction.
        if (input == "[Logger]: Setting user:")
        {
            return input;
        }

        var redactedUsernameInput = RedactUsernameLines(input);
        var redactedManualUsernameInput = RedactUsername(redactedUsernameInput, currentUsername);
        var redactedUserPaths = WindowsUserPath().Replace(redactedManualUsernameInput, @"\Users\[redacted]");
        var redactedEmails = EmailAddress().Replace(redactedUserPaths, "[redacted-email]");
        return UnixUserPath().Replace(redactedEmails, "[redacted-home]");
    }

    private static string RedactUsername(string input, string currentUsername)
    {
        if (string.IsNullOrWhiteSpace(currentUsername))
        {
            return input;
        }

        // Escape makes the name literal, and \b means "bob" matches in "bob ran" but not in
        // "bobby".
        return Regex.Replace(
            input,
            $@"(?i)\b{Regex.Escape(currentUsername)}\b",
            "[redacted-username]");
    }

    private static string RedactUsernameLines(string input)
    {
        return SettingUserLine().Replace(input, "Setting user: [redacted-username]");
    }

    [GeneratedRegex(@"(?i)\b[A-Z]:\\Users\\[^\\/\s]+")]
    private static partial Regex WindowsUserPath();

    /// <summary>
    /// . stops at newlines and $ matches only at the input's end, so only a "Setting user:" on the
    /// last line is redacted.
    /// </summary>
    [GeneratedRegex(@"(?i)(Setting user:\s*).*$")]
    private static partial Regex SettingUserLine();

    /// <summary>
    /// "/root" matches only before "/", whitespace or end, so "/rootfs" stays.
    /// </summary>
    [GeneratedRegex(@"/(?:home|Users)/[^/\s]+|/root(?=/|\s|$)")]
    private static partial Regex UnixUserPath();

    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailAddress();

    [GeneratedRegex(@"sun\.arch\.data\.model\s*=\s*(32|64)", RegexOptions.IgnoreCase)]
    internal static partial Regex JavaDataModel();

    [GeneratedRegex(@"version [\""'](?<version>[0-9]+)(?:\.(?<minor>[0-9]+))?", RegexOptions.IgnoreCase)]
    internal static partial Regex VersionNumber();
}
