using System.Text.RegularExpressions;

namespace TelleLor.Domain.Accounts;

/// <summary>
/// Nombre de jugador de Minecraft Java Edition.
/// </summary>
public sealed partial record MinecraftUsername
{
    private MinecraftUsername(string value) => Value = value;

    public string Value { get; }

    public static MinecraftUsername Create(string value)
    {
        // Java Edition names are 3 to 16 letters, digits or underscores; nothing is trimmed, so a
        // name with spaces is refused rather than silently changed.
        if (!UsernameRegex().IsMatch(value))
        {
            // No parameter name, so the message reads cleanly where the window shows it.
            throw new ArgumentException("El nombre de Minecraft debe tener entre 3 y 16 caracteres: letras, números o _.");
        }

        return new MinecraftUsername(value);
    }

    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex UsernameRegex();
}
