namespace TelleLor.Desktop.ViewModels;

/// <summary>
/// Sección de la barra lateral y la vista que muestra.
/// </summary>
public sealed record NavigationSectionItem(string Icon, string Label, string Title, string Subtitle, LauncherView View);

/// <summary>
/// Subsección de una sección, with the cards it groups.
/// </summary>
public sealed record NavigationSubsectionItem(string Label, IReadOnlyList<NavigationSubsectionItem> Cards);
