/*
 * Adjusts a prepared game version for the Java runtime that will run it. Every call first passes
 * the version through OptimizationDependenciesPreparer, and for any Java major other than 21 that
 * result is returned as is. For Java 21 it requires a bundled bridge jar and downloads a fixed set
 * of libraries into runtime/compat with size and hash checks. It then returns a copy of the
 * version whose classpath puts those files first and drops the version's own commons-lang3 and
 * guava jars.
 */
using TelleLor.Application.Abstractions;

namespace TelleLor.Infrastructure.Minecraft;

public sealed class MinecraftCompatibilityPreparer : IMinecraftCompatibilityPreparer
{
    readonly Paths.AppPaths appPaths;
    readonly HttpClient http;
    public MinecraftCompatibilityPreparer(Paths.AppPaths paths, HttpClient httpClient) { appPaths = paths; http = httpClient; }
    public async Task<PreparedMinecraftVersion> PrepareAsync(JavaRuntime java, PreparedMinecraftVersion version,
        IProgress<Domain.Launching.LaunchProgress>? progress, CancellationToken cancellationToken)
    {
        version = await new OptimizationDependenciesPreparer(http).PrepareAsync(version, progress, cancellationToken);
        // Only Java 21 needs the bridge and extra libraries; every other major stops here.
        if (java.MajorVersion != 21) return version;
        var bridge = Path.Combine(AppContext.BaseDirectory, "SparsJava", "spars-java-compat.jar");
        // The bridge ships beside the application rather than being downloaded, so a missing file
        // means a broken install and is reported with its path.
        if (!File.Exists(bridge)) throw new FileNotFoundException("Falta la compatibilidad Java 21; reinstala Spars o selecciona Java 8.", bridge);
        progress?.Report(new("java-compat", "Preparando compatibilidad Java 21…", .98));

        var pack200 = Path.Combine(appPaths.Root, "runtime", "compat", "pack200-0.3.0.jar");
        await new VerifiedDownloader(http).DownloadAsync(
            "https://repo.maven.apache.org/maven2/org/glavo/pack200/0.3.0/pack200-0.3.0.jar", pack200, null, 324952, cancellationToken,
            expectedSha256: "9b65fae9a51947f8d9bb9f2baf5eeacbddc74423037372fe3d4f62b78f30635d");
        var lang = Path.Combine(appPaths.Root, "runtime", "compat", "commons-lang3-3.20.0.jar");
        await new VerifiedDownloader(http).DownloadAsync(
            "https://repo.maven.apache.org/maven2/org/apache/commons/commons-lang3/3.20.0/commons-lang3-3.20.0.jar", lang, null, 713862,
            cancellationToken, expectedSha256: "69e5c9fa35da7a51a5fd2099dfe56a2d8d32cf233e2f6d770e796146440263f4");
        var annotations = Path.Combine(appPaths.Root, "runtime", "compat", "javax.annotation-api-1.3.2.jar");
        await new VerifiedDownloader(http).DownloadAsync(
            "https://repo.maven.apache.org/maven2/javax/annotation/javax.annotation-api/1.3.2/javax.annotation-api-1.3.2.jar", annotations,
            null, 26586, cancellationToken,
            expectedSha256: "e04ba5195bcd555dc95650f7cc614d151e4bcd52d29a10b8aa2197f3ab89ab9b");
        // Paths are collected in array order, which becomes their order on the classpath.
        var transformerLibraries = new List<string>();
        foreach (var (url,size,sha) in new[]
        {
            ("https://repo.maven.apache.org/maven2/com/google/guava/guava/21.0/guava-21.0.jar", 2521113L, "972139718abc8a4893fa78cba8cf7b2c903f35c97aaf44fa3031b0669948b480"),
            ("https://repo.spongepowered.org/repository/maven-public/org/spongepowered/mixin/0.8.5/mixin-0.8.5.jar", 1089277L, "ca15a907e4d1f6b38cefed51d7df96a83347dcfb0bc8ced53111519e991d887d"),
            ("https://repo.maven.apache.org/maven2/org/ow2/asm/asm/9.7.1/asm-9.7.1.jar", 126093L, "8cadd43ac5eb6d09de05faecca38b917a040bb9139c7edeb4cc81c740b713281"),
            ("https://repo.maven.apache.org/maven2/org/ow2/asm/asm-tree/9.7.1/asm-tree-9.7.1.jar", 51939L, "9929881f59eb6b840e86d54570c77b59ce721d104e6dfd7a40978991c2d3b41f"),
            ("https://repo.maven.apache.org/maven2/org/ow2/asm/asm-commons/9.7.1/asm-commons-9.7.1.jar", 73459L, "9a579b54d292ad9be171d4313fd4739c635592c2b5ac3a459bbd1049cddec6a0"),
            ("https://repo.maven.apache.org/maven2/org/ow2/asm/asm-util/9.7.1/asm-util-9.7.1.jar", 94519L, "f885be71b5c90556f5f1ad1c4f9276b29b96057c497d46666fe4ddbec3cb43c6"),
            ("https://repo.maven.apache.org/maven2/org/ow2/asm/asm-analysis/9.7.1/asm-analysis-9.7.1.jar", 35126L, "85b29371884ba31bb76edf22323c2c24e172c3267a67152eba3d1ccc2e041ef2")})
        {
            // The file name comes from the URL's last path segment, so
            // ".../asm/9.7.1/asm-9.7.1.jar" is saved as runtime/compat/asm-9.7.1.jar.
            var destination = Path.Combine(appPaths.Root, "runtime", "compat", Path.GetFileName(new Uri(url).AbsolutePath));
            await new VerifiedDownloader(http).DownloadAsync(url, destination, null, size, cancellationToken, expectedSha256: sha);
            transformerLibraries.Add(destination);
        }
        // Classpath order is bridge, pack200, commons-lang3, annotation API, the seven transformer
        // libraries, then the original entries. Any original file whose name starts with
        // commons-lang3- or guava-, compared ignoring case, is left out, so the downloaded
        // versions are the only copies. For example, original entries ["guava-17.0.jar",
        // "client.jar"] keep only client.jar after the new entries.
        return version with { ClasspathEntries = new[] { bridge, pack200, lang, annotations }.Concat(transformerLibraries).Concat(version.ClasspathEntries.Where(path => !Path.GetFileName(path).StartsWith("commons-lang3-", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).StartsWith("guava-", StringComparison.OrdinalIgnoreCase))).ToArray() };
    }
}
