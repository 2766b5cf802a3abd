using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelleLor.Desktop;

/// <summary>
/// Finds the view of a view model by name (XxxViewModel → XxxView); templates declared closer to a
/// control, such as the main window's section views, take precedence.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        var name = data!.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        return Type.GetType(name) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "No se encontró la vista " + name };
    }

    public bool Match(object? data) => data is ObservableObject;
}
