/*
 * Builds premium launcher accounts by checking that the Microsoft account reference is present and
 * normalizing the Minecraft UUID before storing both. Create assigns a fresh Guid for a new
 * account, while Restore keeps the id it is given. Both go through MinecraftUsername.Create and
 * the private constructor, so every instance passes the same checks.
 */
using System.Text.RegularExpressions;

namespace TelleLor.Domain.Accounts;

/// <summary>
/// Cuenta premium asociada a una cuenta Microsoft/Minecraft.
/// </summary>
public sealed partial record PremiumAccount : LauncherAccount
{
    private readonly string minecraftUuid;
    private readonly string microsoftAccountId;

    private PremiumAccount(
        Guid id,
        MinecraftUsername username,
        string minecraftUuid,
        string microsoftAccountId)
        : base(id, username, AccountKind.Premium)
    {
        // The UUID is normalized before the Microsoft reference is checked, so when both are
        // invalid the UUID error is thrown first.
        this.minecraftUuid = NormalizeUuid(minecraftUuid);
        this.microsoftAccountId = string.IsNullOrWhiteSpace(microsoftAccountId)
            ? throw new ArgumentException("La referencia de cuenta Microsoft es obligatoria.", nameof(microsoftAccountId))
            : microsoftAccountId;
    }

    public string MinecraftUuid => minecraftUuid;

    public string MicrosoftAccountId => microsoftAccountId;

    public static PremiumAccount Create(string username, string minecraftUuid, string microsoftAccountId)
    {
        return new PremiumAccount(Guid.NewGuid(), MinecraftUsername.Create(username), minecraftUuid, microsoftAccountId);
    }

    public static PremiumAccount Restore(
        Guid id,
        string username,
        string minecraftUuid,
        string microsoftAccountId)
    {
        return new PremiumAccount(id, MinecraftUsername.Create(username), minecraftUuid, microsoftAccountId);
    }

    private static string NormalizeUuid(string value)
    {
        // Dashes are removed wherever they appear. A dashed 36-character UUID in mixed case
        // becomes 32 lowercase characters.
        string normalized = value.Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        if (!UuidRegex().IsMatch(normalized))
        {
            throw new ArgumentException(
                "El UUID premium de Minecraft no es válido.",
                nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// The anchored pattern accepts exactly 32 lowercase hex digits, which is why the value is
    /// lowered before the match.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex UuidRegex();
}
