using System.IO.Compression;
using System.Security.Cryptography;
using TelleLor.Infrastructure.Minecraft;

namespace TelleLor.Tests.Infrastructure;

public sealed class MinecraftFilesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose removes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("tellelor-files-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Each entry's content is its own name, so every entry is non-empty and distinct.
    /// </summary>
    private string Zip(string name, params string[] entries)
    {
        var path = Path.Combine(_directory, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return path;
    }

    [Fact]
    public async Task A_given_SHA256_is_checked_before_the_SHA1()
    {
        var file = Path.Combine(_directory, "client.jar");
        await File.WriteAllTextAsync(file, "client");
        var sha1 = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(file)));

        // 6 is the length of "client". When a SHA-256 is given it decides the result, so a correct
        // SHA-1 cannot pass a wrong SHA-256.
        Assert.False(await VerifiedDownloader.IsValidAsync(file, sha1, 6, default, new string('0', 64)));
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        // The reverse also holds: a matching SHA-256 passes even with an all-zero SHA-1.
        Assert.True(await VerifiedDownloader.IsValidAsync(file, new string('0', 40), 6, default, sha256));
    }

    [Fact]
    public async Task A_download_that_passes_its_checks_takes_the_destination()
    {
        var body = "client"u8.ToArray();
        using var http = new HttpClient(new AnsweringHandler((_, _) =>
            Task.FromResult(new HttpResponseMessage { Content = new ByteArrayContent(body) })));
        var destination = Path.Combine(_directory, "client.jar");

        // The body matches both the SHA-1 and the length given, so it must end up at the
        // destination.
        await new VerifiedDownloader(http).DownloadAsync(
            "https://downloads.test/client.jar", destination, Convert.ToHexString(SHA1.HashData(body)), body.Length);

        Assert.Equal(body, File.ReadAllBytes(destination));
    }

    [Fact]
    public void A_native_entry_that_leaves_the_folder_is_refused()
    {
        // The ".." entry would land beside the natives folder, not inside it.
        var archive = Zip("natives.jar", "../escape.so");

        Assert.Throws<InvalidDataException>(() =>
            MinecraftInstaller.ExtractNatives(archive, Path.Combine(_directory, "natives"), null));
        // The refusal must come before anything is written, so no escaped file may exist
        // afterwards.
        Assert.False(File.Exists(Path.Combine(_directory, "escape.so")));
    }

    [Fact]
    public void The_hardened_log4j_copy_has_no_JndiLookup()
    {
        const string jndi = "org/apache/logging/log4j/core/lookup/JndiLookup.class";
        var jar = Zip("log4j-core-2.0-beta9.jar", jndi, "org/apache/logging/log4j/core/Logger.class");

        // The hardened jar is a new file under "security"; the source jar must still contain
        // JndiLookup.
        var copy = MinecraftLog4jCoreHardener.CreateHardenedCopy(jar, Path.Combine(_directory, "security"));

        using (var hardened = ZipFile.OpenRead(copy))
        {
            Assert.Null(hardened.GetEntry(jndi));
            Assert.NotNull(hardened.GetEntry("org/apache/logging/log4j/core/Logger.class"));
        }
        using var original = ZipFile.OpenRead(jar);
        Assert.NotNull(original.GetEntry(jndi));
    }

    [Fact]
    public void The_logging_configuration_copy_disables_message_lookups()
    {
        var source = Path.Combine(_directory, "client-1.7.xml");
        // Both %m and %message must become %msg{nolookups}. %marker stays as it is and the source
        // file is left unchanged.
        const string xml = "<PatternLayout pattern=\"[%d] %m%n\"/><PatternLayout pattern=\"%msg %marker %message\"/>";
        File.WriteAllText(source, xml);
        var copy = Path.Combine(_directory, "safe", "tellelor-1.8.9.xml");

        MinecraftLoggingConfigurationSanitizer.CreateSafeCopy(source, copy);

        Assert.Equal(
            "<PatternLayout pattern=\"[%d] %msg{nolookups}%n\"/><PatternLayout pattern=\"%msg{nolookups} %marker %msg{nolookups}\"/>",
            File.ReadAllText(copy));
        Assert.Equal(xml, File.ReadAllText(source));
    }
}
