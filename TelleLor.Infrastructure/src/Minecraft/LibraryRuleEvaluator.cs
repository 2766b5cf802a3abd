/*
 * Decides whether a library applies to the current platform: its rules are walked in order, and
 * the action of the last matching rule decides. A missing or empty rule list allows the library.
 */
using System.Text.RegularExpressions;

namespace TelleLor.Infrastructure.Minecraft;

public static class LibraryRuleEvaluator
{
    internal static bool IsAllowed(LibraryMetadata library, MinecraftPlatform platform) =>
        IsAllowed(library.Rules, platform);

    internal static bool IsAllowed(IReadOnlyList<LibraryRule> rules, MinecraftPlatform platform)
    {
        if (rules is not { Count: > 0 })
        {
            return true;
        }

        // Starts as false, so the library is rejected when no rule matches. For example, rules
        // [allow, disallow os=osx] give true on linux and false on osx.
        var allowed = false;
        foreach (var rule in rules)
        {
            if (Matches(rule, platform))
            {
                allowed = string.Equals(rule.Action, "allow", StringComparison.OrdinalIgnoreCase);
            }
        }

        return allowed;
    }

    private static bool Matches(LibraryRule rule, MinecraftPlatform platform)
    {
        // Rules carrying features never match, so they neither allow nor disallow a library.
        if (rule.Features is { Count: > 0 })
        {
            return false;
        }

        if (rule.Os is null)
        {
            return true;
        }

        if (rule.Os.Name is not null
            && !string.Equals(rule.Os.Name, platform.OsName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Arch and version are case-insensitive regex patterns that can match anywhere in the
        // platform value, not only the whole string.
        return (rule.Os.Arch is null || Regex.IsMatch(platform.Architecture, rule.Os.Arch, RegexOptions.IgnoreCase))
            && (rule.Os.Version is null || Regex.IsMatch(platform.OsVersion, rule.Os.Version, RegexOptions.IgnoreCase));
    }
}
