/*
 * Builds, in code, the item controls for the cosmetic list and for monospaced text lines. Each
 * factory ignores its arguments and returns a new control tree whose bindings name properties of
 * the item: Monogram, TypeLabel, StatusLabel, Name and Description for a cosmetic, and the whole
 * string for a line. A cosmetic card is a three-column grid holding a monogram tile, a stack with
 * the name, description and type, and a status badge on the right. The text colours come from the
 * AccentBrush resource, while the tile and badge backgrounds are fixed colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TelleLor.Desktop.ViewModels;

namespace TelleLor.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared static templates; each list item gets a freshly built control whose bindings resolve
    /// against that item as DataContext.
    /// </summary>
    public static readonly FuncDataTemplate<CosmeticListItem> CosmeticCardTemplate =
        new((_, _) => BuildCosmeticCard());

    /// <summary>
    /// The string is the DataContext of the built control, which is how the path-less binding in
    /// BuildMonospaceLine reaches it.
    /// </summary>
    public static readonly FuncDataTemplate<string> MonospaceLineTemplate =
        new((_, _) => BuildMonospaceLine());

    /// <summary>
    /// Bindings here are resolved by name at run time, so renaming a property of CosmeticListItem
    /// leaves that text empty rather than failing the build.
    /// </summary>
    private static Control BuildCosmeticCard()
    {
        var monogram = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Monogram"),
            FontSize = 17,
            FontWeight = FontWeight.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource observable rather than a fixed brush, so the text follows the AccentBrush
        // resource and picks it up once the control is attached to a tree that defines it.
        monogram.Bind(TextBlock.ForegroundProperty, monogram.GetResourceObservable("AccentBrush"));

        var typeLabel = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TypeLabel"),
            FontSize = 9,
            FontWeight = FontWeight.Bold,
        };
        // Same AccentBrush tracking as the monogram.
        typeLabel.Bind(TextBlock.ForegroundProperty, typeLabel.GetResourceObservable("AccentBrush"));

        // The status badge text uses AccentBrush as well, so all three coloured labels change
        // together when the resource does.
        var statusLabel = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusLabel"),
            FontSize = 8,
            FontWeight = FontWeight.Bold,
        };
        statusLabel.Bind(TextBlock.ForegroundProperty, statusLabel.GetResourceObservable("AccentBrush"));

        // The first column is 64 wide to fit the 64×64 monogram tile exactly.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(14),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
                ColumnSpacing = 14,
                Children =
                {
                    new Border
                    {
                        // This tile sets no Grid.Column, so it sits in column 0. Its background
                        // and the badge's background are fixed colours, not resources, so they do
                        // not follow AccentBrush.
                        Width = 64,
                        Height = 64,
                        CornerRadius = new CornerRadius(13),
                        Background = new SolidColorBrush(Color.Parse("#20291B")),
                        Child = monogram,
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock
                            {
                                // Name and Description bind without a resource, so they take the
                                // inherited foreground or the "muted" class style.
                                [!TextBlock.TextProperty] = new Binding("Name"),
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 14,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Description"),
                                Classes = { "muted" },
                                FontSize = 10,
                            },
                            typeLabel,
                        },
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        Background = new SolidColorBrush(Color.Parse("#202A19")),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(8, 4),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = statusLabel,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Wrapping breaks a long line within the available width instead of widening the list, and the
    /// monospace font keeps characters aligned from line to line.
    /// </summary>
    private static Control BuildMonospaceLine()
    {
        // A Binding with no path binds to the item itself, which is the string line.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontFamily = new FontFamily("monospace"),
            FontSize = 9,
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 3),
        };
    }
}
