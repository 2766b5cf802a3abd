/*
 * Reports the host OS, CPU architecture and OS version as strings, building a new record on each
 * read of Current.
 */
using System;
using System.Runtime.InteropServices;

namespace TelleLor.Infrastructure.Minecraft;

public sealed record MinecraftPlatform(string OsName, string Architecture, string OsVersion)
{
    /// <summary>
    /// Any OS other than Windows or macOS counts as "linux"; X64 becomes "x86_64", and other
    /// architectures use their lowercased enum name, e.g. Arm64 gives "arm64".
    /// </summary>
    public static MinecraftPlatform Current => new(
        OsName: OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux",
        Architecture: RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64 ? "x86_64" : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        OsVersion: Environment.OSVersion.VersionString
    );
}
