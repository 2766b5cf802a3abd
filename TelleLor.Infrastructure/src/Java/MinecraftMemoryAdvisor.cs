using TelleLor.Application.Abstractions;

namespace TelleLor.Infrastructure.Java;

/// <summary>
/// RAM automática: a quarter of the machine's memory, at most 4 GB on a 64-bit Java and 1 GB on a
/// 32-bit one, whose heap cannot grow much further.
/// </summary>
public sealed class MinecraftMemoryAdvisor : IMinecraftMemoryAdvisor
{
    public MinecraftMemoryRecommendation Recommend(JavaRuntime java)
    {
        var machineMb = (int)Math.Min(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024), int.MaxValue);
        var suggested = Math.Min(machineMb / 4, java.Is64Bit ? 4096 : 1024);
        return new MinecraftMemoryRecommendation(Math.Clamp(suggested, 512, 32768));
    }
}
