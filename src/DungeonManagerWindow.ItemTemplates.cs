/*
 * Builds the window's item templates in code. Each static FuncDataTemplate calls a factory that
 * creates new controls for every item it renders. The factories ignore the item and scope
 * arguments, so the controls start empty and get their text only through bindings to the data
 * context Avalonia assigns to the generated control. Because the templates are static, every
 * window instance shares the same template objects, while each rendered item still gets its own
 * controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DorriLio.AvaloniaGUI
{
    public partial class DungeonManagerWindow : Window
    {
        /// <summary>
        /// Uses the same factory as DisplayNameItemTemplate, so the two templates render an item
        /// identically.
        /// </summary>
        private static readonly FuncDataTemplate<object> DisplayNameTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateDisplayNameText());

        private static readonly FuncDataTemplate<object> DisplayNameItemTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateDisplayNameText());

        private static readonly FuncDataTemplate<object> GlyphTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateGlyphPanel());

        private static readonly FuncDataTemplate<object> TextTemplate =
            new FuncDataTemplate<object>((item, scope) => CreatePlainText());

        private static readonly FuncDataTemplate<object> DungeonTemplate =
            new FuncDataTemplate<object>((item, scope) => CreateDungeonPanel());

        private static TextBlock CreateDisplayNameText()
        {
            var text = new TextBlock { Foreground = Brushes.White };
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        private static StackPanel CreateGlyphPanel()
        {
            // Glyph on a bold first line, with a wrapping gray description under it.
            var panel = new StackPanel { Margin = new Thickness(8) };

            var glyph = new TextBlock { FontWeight = FontWeight.Bold, Foreground = Brushes.White };
            glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            panel.Children.Add(glyph);

            var desc = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
            desc.Bind(TextBlock.TextProperty, new Binding("Desc"));
            panel.Children.Add(desc);

            return panel;
        }

        private static TextBlock CreatePlainText()
        {
            var text = new TextBlock { Foreground = Brushes.White };
            // A Binding with no path targets the data context itself, so the item as a whole is
            // shown as text rather than one of its properties.
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        }

        private static StackPanel CreateDungeonPanel()
        {
            // Lays out the name, then the wrapping description, then a row of small metadata
            // texts.
            var panel = new StackPanel { Margin = new Thickness(8) };

            var name = new TextBlock { FontWeight = FontWeight.Bold, Foreground = Brushes.White };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            var description = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            panel.Children.Add(description);

            // Horizontal row under the description that spaces its two small texts 15 apart, with
            // a 4-unit gap above the row.
            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0),
                Spacing = 15
            };
            panel.Children.Add(details);

            var creator = new TextBlock { FontSize = 11, Foreground = Brushes.LightBlue };
            // StringFormat prefixes the bound value, so a creator value of X displays as "by X".
            creator.Bind(TextBlock.TextProperty, new Binding("Creator") { StringFormat = "by {0}" });
            details.Children.Add(creator);

            var created = new TextBlock { FontSize = 11, Foreground = Brushes.LightGray };
            // Shows the creation timestamp as year-month-day followed by 24-hour hours and
            // minutes, after a "Created: " label.
            created.Bind(TextBlock.TextProperty, new Binding("CreatedDate") { StringFormat = "Created: {0:yyyy-MM-dd HH:mm}" });
            details.Children.Add(created);

            return panel;
        }
    }
}
