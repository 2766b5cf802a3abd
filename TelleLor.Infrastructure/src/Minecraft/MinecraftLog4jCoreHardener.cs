using System.IO.Compression;
using System.Security.Cryptography;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// Makes a copy of the legacy log4j-core jar without the JNDI lookup class, so message lookups can
/// never reach a remote directory. The downloaded jar stays untouched for its hash checks.
/// </summary>
internal static class MinecraftLog4jCoreHardener
{
    private const string JndiLookupEntry = "org/apache/logging/log4j/core/lookup/JndiLookup.class";

    public static string CreateHardenedCopy(string jarPath, string securityDirectory)
    {
        // The copy is named after the source's hash, so a changed source gets a new copy and an
        // unchanged one reuses the copy made before.
        string hash;
        using (var source = File.OpenRead(jarPath))
        {
            hash = Convert.ToHexString(SHA256.HashData(source))[..16].ToLowerInvariant();
        }
        var destination = Path.Combine(
            securityDirectory,
            Path.GetFileNameWithoutExtension(jarPath) + "-" + hash + "-sin-jndi.jar");
        if (File.Exists(destination))
        {
            return destination;
        }

        Directory.CreateDirectory(securityDirectory);
        var temporary = destination + $".{Guid.NewGuid():N}.part";
        try
        {
            File.Copy(jarPath, temporary);
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Update))
            {
                archive.GetEntry(JndiLookupEntry)?.Delete();
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
        return destination;
    }
}
