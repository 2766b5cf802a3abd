/*
 * Copies a cosmetic selection's four values once at construction into a read-only list row. The
 * type string is then mapped to a display label, a two-letter monogram and a description.
 */
using TelleLor.Infrastructure.Cosmetics;

namespace TelleLor.Desktop.ViewModels;

public sealed class CosmeticListItem
{
    public CosmeticListItem(CosmeticSelection selection)
    {
        Id = selection.Id;
        Type = selection.Type;
        Name = selection.Name;
        Equipped = selection.Equipped;
    }

    public string Id { get; }

    public string Type { get; }

    public string Name { get; }

    public bool Equipped { get; }

    /// <summary>
    /// Matching is exact and case-sensitive. "Cape" falls to the default arms, so TypeLabel echoes
    /// the raw type while Monogram and Description use their fallback text.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "cape" => "Capa",
        "wings" => "Alas",
        "hat" => "Sombrero",
        _ => Type,
    };

    public string StatusLabel => Equipped ? "EQUIPADO" : "Disponible";

    public string Monogram => Type switch
    {
        "cape" => "CP",
        "wings" => "WG",
        "hat" => "HT",
        _ => "SP",
    };

    public string Description => Type switch
    {
        "cape" => "Capa ligera con renderizado Native",
        "wings" => "Alas cosméticas animadas",
        "hat" => "Accesorio de cabeza",
        _ => "Cosmético Spars",
    };
}
