using TelleLor.Infrastructure.Diagnostics;
using TelleLor.Infrastructure.Minecraft;

namespace TelleLor.Tests.Infrastructure;

public sealed class MinecraftMetadataRulesTests
{
    [Fact]
    public void The_tokenizer_keeps_quoted_spaces_and_the_other_quote_kind()
    {
        // Runs of spaces separate tokens. Double quotes keep inner spaces, single quotes keep
        // double quotes literally, and an empty "" yields no token.
        Assert.Equal(["--a", "b c", "d \"e\""], LegacyArgumentTokenizer.Tokenize("--a  \"b c\" 'd \"e\"' \"\""));
        Assert.Throws<FormatException>(() => LegacyArgumentTokenizer.Tokenize("--name \"open"));
    }

    [Fact]
    public void The_last_matching_rule_wins()
    {
        // Rules apply in order and the last matching one decides. So osx is disallowed, and every
        // other platform is allowed by the first rule.
        var rules = new List<LibraryRule>
        {
            new() { Action = "allow" },
            new() { Action = "disallow", Os = new RuleOperatingSystem { Name = "osx" } },
        };

        Assert.False(LibraryRuleEvaluator.IsAllowed(rules, new MinecraftPlatform("osx", "x86_64", "14")));
        Assert.True(LibraryRuleEvaluator.IsAllowed(rules, new MinecraftPlatform("linux", "x86_64", "6")));
    }

    [Fact]
    public void A_rule_with_features_never_matches()
    {
        // Because a rule with features never matches, no allow rule applies and the library stays
        // disallowed.
        var rules = new List<LibraryRule> { new() { Action = "allow", Features = new() { ["is_demo_user"] = true } } };

        Assert.False(LibraryRuleEvaluator.IsAllowed(rules, new MinecraftPlatform("linux", "x86_64", "6")));
    }

    [Fact]
    public void The_log_sanitizer_redacts_names_paths_and_addresses()
    {
        // The username is matched regardless of case. A Windows drive letter is dropped and the
        // user folder redacted, a Unix home is replaced, and emails are redacted.
        var line = LogSanitizer.Sanitize(
            @"steve at C:\Users\bob\game /home/bob/.minecraft mail bob@example.com",
            "Steve");

        Assert.Equal(@"[redacted-username] at \Users\[redacted]\game [redacted-home]/.minecraft mail [redacted-email]", line);
        // The name after "Setting user:" is redacted even when no username is passed in.
        Assert.Equal("[Client thread/INFO]: Setting user: [redacted-username]",
            LogSanitizer.Sanitize("[Client thread/INFO]: Setting user: Steve", ""));
    }
}
