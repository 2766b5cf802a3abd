namespace TelleLor.Domain.Accounts;

/// <summary>
/// Cuenta guardada en el launcher. Kind is fixed by each subtype, so a session factory can be
/// chosen from it without a type test.
/// </summary>
public abstract record LauncherAccount(Guid Id, MinecraftUsername Username, AccountKind Kind);
