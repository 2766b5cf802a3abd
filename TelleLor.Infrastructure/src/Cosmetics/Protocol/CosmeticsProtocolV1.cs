namespace TelleLor.Cosmetics.Protocol.V1;

/// <summary>
/// Wire shapes of version 1 of the Spars backend API, sent and read as camelCase JSON.
/// </summary>
public sealed record DevSessionRequestDto(Guid InstallationId, string DisplayName);

public sealed record DevSessionDto(string Token);

/// <summary>
/// Owned cosmetics and, per type, the one equipped.
/// </summary>
public sealed record CosmeticsSyncDto(IReadOnlyList<CosmeticDto> Cosmetics, IReadOnlyList<EquippedCosmeticDto> Equipped);

public sealed record CosmeticDto(string Id, string Type, string Name);

public sealed record EquipmentUpdateDto(string CosmeticId);

public sealed record EquippedCosmeticDto(string Type, string CosmeticId);

public sealed record ApiErrorDto(string Code, string Message);

/// <summary>
/// Informe de diagnóstico; the lines are sanitized before they are sent.
/// </summary>
public sealed record DiagnosticReportDto(string Event, int ExitCode, string LauncherVersion, IReadOnlyList<string> Lines);
