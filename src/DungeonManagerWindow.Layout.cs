/*
 * Builds the Dungeon Manager window's whole control tree in code. InitializeComponent sets the
 * window properties, adds the shared styles, then stacks three rows: a custom title bar, a header
 * with the tab strip and two selector boxes, and a content area. Every builder names its controls
 * through Register, which records them in one NameScope and returns them so they can be stored in
 * the fields below. The scope is attached to the window and completed only after all builders have
 * run. The online and local content grids share one cell, and only the online grid starts visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace DorriLio.AvaloniaGUI
{
    public partial class DungeonManagerWindow : Window
    {
        /// <summary>
        /// These fields are null until InitializeComponent runs; each is assigned by the builder
        /// that creates it and carries the same name in the window's NameScope.
        /// </summary>
        private Grid WindowTitleBar;
        private TextBlock WindowTitleText;
        private Button TopCloseButton;
        private TabControl DungeonManagerTabControl;
        private TabItem OnlineImportTab;
        private TabItem LocalCollectionTab;
        private ComboBox SaveFileComboBox;
        private ComboBox HeadstoneComboBox;
        private Grid TabContentGrid;
        private Grid OnlineContent;
        private ComboBox OnlineCategoryComboBox;
        private TextBox OnlineSearchTextBox;
        private ListBox OnlineDungeonListBox;
        private Button NexusModsLink;
        private Button SaveAllOnlineDungeonsButton;
        private Button OnlineSaveToLocalButton;
        private Button OnlineImportToGameButton;
        private Grid LocalContent;
        private ComboBox LocalListSelectionComboBox;
        private TextBox LocalSearchTextBox;
        private ListBox LocalDungeonListBox;
        private Button LocalDeleteListButton;
        private Button LocalDeleteSelectedButton;
        private Button LocalEditButton;
        private Button LocalImportFileButton;
        private Button LocalExportButton;
        private Button LocalUseInGameButton;

        /// <summary>
        /// The window and control settings must be in place before the scope is completed, so the
        /// builders run first and SetNameScope and Complete come last.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Width = 630;
            Height = 720;
            Title = "Dungeon Manager";
            Background = Brush(0xFF000000);
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            SystemDecorations = SystemDecorations.BorderOnly;
            CanResize = true;
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MinWidth = 550;
            MinHeight = 600;

            AddWindowStyles();

            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            Content = rootGrid;

            rootGrid.Children.Add(BuildTitleBar(nameScope));
            rootGrid.Children.Add(BuildHeader(nameScope));
            rootGrid.Children.Add(BuildTabContent(nameScope));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds window-level styles. A later style sets the same property at equal specificity, so
        /// it wins over an earlier one. That is why the ActionButton and EditButton font size of 14
        /// overrides the base Button value of 13, and why each :pointerover and :pressed variant
        /// only needs to replace the background.
        /// </summary>
        private void AddWindowStyles()
        {
            // Base rule for every Button in the window. It centres the content and sets a 13 pt
            // normal-weight font, which class styles further down may override.
            Styles.Add(CreateStyle(x => x.OfType<Button>(),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                (TemplatedControl.FontSizeProperty, 13d),
                (TemplatedControl.FontWeightProperty, FontWeight.Normal)));

            // Fixed 60 by 30 button look for elements carrying the EditButton class; hover
            // lightens its 0x333333 background to 0x444444 and press darkens it to 0x222222.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF333333)),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                (TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
                (Layoutable.WidthProperty, 60d),
                (Layoutable.HeightProperty, 30d),
                (TemplatedControl.FontSizeProperty, 14d),
                (TemplatedControl.FontWeightProperty, FontWeight.Medium),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF444444))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton").Class(":pressed"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF222222))));

            // Look shared by every button made through CreateActionButton, which always adds the
            // ActionButton class. Hover moves its grey background from 0x666666 to 0x777777 and
            // press moves it to 0x555555.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("ActionButton"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF666666)),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                (TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 8)),
                (TemplatedControl.FontSizeProperty, 14d),
                (TemplatedControl.FontWeightProperty, FontWeight.Medium),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("ActionButton").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF777777))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("ActionButton").Class(":pressed"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF555555))));

            // Matches by element name rather than class, so it applies only to the control
            // registered as NexusModsLink, and only while that control is pressed.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Name("NexusModsLink").Class(":pressed"),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
        }

        /// <summary>
        /// Replaces the system title bar, since the window asks for no chrome and keeps only its
        /// border. The grid's star column takes all width left over after the 40 px close button in
        /// the Auto column.
        /// </summary>
        private Grid BuildTitleBar(NameScope nameScope)
        {
            WindowTitleBar = Register(nameScope, "WindowTitleBar", new Grid
            {
                Background = Brush(0xFF000000),
                Height = 40,
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            });
            Grid.SetRow(WindowTitleBar, 0);

            WindowTitleText = Register(nameScope, "WindowTitleText", new TextBlock
            {
                Text = "DUNGEON MANAGER",
                Foreground = Brush(0xFFFFFFFF),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(15, 0, 0, 0),
                FontWeight = FontWeight.Bold
            });
            WindowTitleBar.Children.Add(WindowTitleText);

            TopCloseButton = Register(nameScope, "TopCloseButton", new Button
            {
                Content = "✕",
                Width = 40,
                Height = 40,
                Background = Brush(0xFF000000),
                Foreground = Brush(0xFFFFFFFF),
                BorderThickness = new Thickness(0),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(TopCloseButton, 1);
            // The window has no system chrome, so this button and its handler are the title bar's
            // way to close the window.
            TopCloseButton.Click += TopCloseButton_Click;
            ToolTip.SetTip(TopCloseButton, "Close Window");
            WindowTitleBar.Children.Add(TopCloseButton);

            return WindowTitleBar;
        }

        /// <summary>
        /// The Auto column sizes itself to the tab strip, and the star columns split what is left
        /// in the ratio 0.2 : 1.4 : 1.4. With 450 px left over, that gives 30 px for the spacer and
        /// 210 px for each selector panel.
        /// </summary>
        private Grid BuildHeader(NameScope nameScope)
        {
            var headerGrid = new Grid
            {
                Background = Brush(0xFF000000),
                Margin = new Thickness(10, 10, 10, 0),
                ColumnDefinitions = new ColumnDefinitions("Auto,0.2*,1.4*,1.4*")
            };
            Grid.SetRow(headerGrid, 1);

            // Only the tab headers are used here; the tab items get no Content. Switching tabs
            // raises SelectionChanged, and the two content grids built in BuildTabContent are the
            // visible payload.
            DungeonManagerTabControl = Register(nameScope, "DungeonManagerTabControl", new TabControl
            {
                Margin = new Thickness(0, 15, 20, 0),
                VerticalAlignment = VerticalAlignment.Bottom
            });
            Grid.SetColumn(DungeonManagerTabControl, 0);
            DungeonManagerTabControl.SelectionChanged += DungeonManagerTabControl_SelectionChanged;

            OnlineImportTab = Register(nameScope, "OnlineImportTab", new TabItem
            {
                Header = "ONLINE",
                FontWeight = FontWeight.Bold
            });
            DungeonManagerTabControl.Items.Add(OnlineImportTab);

            LocalCollectionTab = Register(nameScope, "LocalCollectionTab", new TabItem
            {
                Header = "LOCAL",
                FontWeight = FontWeight.Bold
            });
            DungeonManagerTabControl.Items.Add(LocalCollectionTab);

            headerGrid.Children.Add(DungeonManagerTabControl);

            // An empty Border that only holds the 0.2* column open, keeping a gap between the tabs
            // and the save-slot selector.
            var spacer = new Border();
            Grid.SetColumn(spacer, 1);
            headerGrid.Children.Add(spacer);

            var saveSlotPanel = new StackPanel();
            Grid.SetColumn(saveSlotPanel, 2);
            saveSlotPanel.Children.Add(CreateHeaderLabel("SAVESLOT:"));
            SaveFileComboBox = Register(nameScope, "SaveFileComboBox", CreateHeaderComboBox());
            // FuncDataTemplate<DiscoveredSaveFile> applies only to items of that type. The factory
            // ignores both its arguments, so every item gets an identical control and the item
            // reaches it only through its data context.
            SaveFileComboBox.ItemTemplate = new FuncDataTemplate<DiscoveredSaveFile>((_, _) => CreateDisplayNameText());
            saveSlotPanel.Children.Add(SaveFileComboBox);
            headerGrid.Children.Add(saveSlotPanel);

            var headstonePanel = new StackPanel();
            Grid.SetColumn(headstonePanel, 3);
            headstonePanel.Children.Add(CreateHeaderLabel("HEADSTONE:"));
            HeadstoneComboBox = Register(nameScope, "HeadstoneComboBox", CreateHeaderComboBox());
            // Starts disabled; nothing in this layout code enables it.
            HeadstoneComboBox.IsEnabled = false;
            headstonePanel.Children.Add(HeadstoneComboBox);
            headerGrid.Children.Add(headstonePanel);

            return headerGrid;
        }

        /// <summary>
        /// Both content grids are added without a row or column, so they overlap in the same cell.
        /// Whichever one has IsVisible set fills the area, and the other takes no space while
        /// hidden.
        /// </summary>
        private Grid BuildTabContent(NameScope nameScope)
        {
            TabContentGrid = Register(nameScope, "TabContentGrid", new Grid
            {
                Margin = new Thickness(10)
            });
            Grid.SetRow(TabContentGrid, 2);

            TabContentGrid.Children.Add(BuildOnlineContent(nameScope));
            TabContentGrid.Children.Add(BuildLocalContent(nameScope));

            return TabContentGrid;
        }

        /// <summary>
        /// Three rows: filters at natural height, the dungeon list stretching to fill the remaining
        /// space, and the action buttons at natural height along the bottom.
        /// </summary>
        private Grid BuildOnlineContent(NameScope nameScope)
        {
            OnlineContent = Register(nameScope, "OnlineContent", new Grid
            {
                IsVisible = true,
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            });

            var filterGrid = CreateFilterGrid();
            OnlineCategoryComboBox = Register(nameScope, "OnlineCategoryComboBox", CreateFilterComboBox());
            // Renders DungeonCategory items with the same display-name factory that the save-slot
            // box uses.
            OnlineCategoryComboBox.ItemTemplate = new FuncDataTemplate<DungeonCategory>((_, _) => CreateDisplayNameText());
            filterGrid.Children.Add(OnlineCategoryComboBox);
            OnlineSearchTextBox = Register(nameScope, "OnlineSearchTextBox", CreateSearchTextBox());
            filterGrid.Children.Add(OnlineSearchTextBox);
            OnlineContent.Children.Add(filterGrid);

            OnlineDungeonListBox = Register(nameScope, "OnlineDungeonListBox", CreateDungeonListBox());
            OnlineDungeonListBox.ItemTemplate = new FuncDataTemplate<DungeonInfo>((_, _) => CreateGlyphPanel());
            // The bottom margin of 10 here, against 15 on the local tab, sets the gap between the
            // list border and the button row.
            OnlineContent.Children.Add(CreateListBorder(OnlineDungeonListBox, 10));

            var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(actionGrid, 2);

            // A plain Button styled as a link through the hand cursor. It adds the
            // BlueActionButton class but not ActionButton, so only the base Button rule and the
            // name-based :pressed rule in AddWindowStyles target it.
            NexusModsLink = Register(nameScope, "NexusModsLink", new Button
            {
                Content = "Add Chalice Dungeons to your save",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            });
            NexusModsLink.Classes.Add("BlueActionButton");
            ToolTip.SetTip(NexusModsLink, "Inspired by Kestrel's 'Add Chalice Dungeons to your save' mod");
            actionGrid.Children.Add(NexusModsLink);

            // Column 1 is the Auto column of actionGrid, so these buttons take their natural width
            // on the right, and the link on the left gets the star column.
            var onlineButtons = CreateButtonPanel(1, HorizontalAlignment.Right);
            // Passing true leaves Save List enabled from the start. Save Selected and Apply are
            // passed false and start disabled.
            SaveAllOnlineDungeonsButton = CreateActionButton(nameScope, "SaveAllOnlineDungeonsButton", "Save List",
                "Save all dungeons from currently selected category to your local collection (skips duplicates)", true);
            onlineButtons.Children.Add(SaveAllOnlineDungeonsButton);
            OnlineSaveToLocalButton = CreateActionButton(nameScope, "OnlineSaveToLocalButton", "Save Selected",
                "Select a dungeon first", false);
            onlineButtons.Children.Add(OnlineSaveToLocalButton);
            OnlineImportToGameButton = CreateActionButton(nameScope, "OnlineImportToGameButton", "Apply",
                "Apply selected dungeon to game (remember to Save Changes in main menu)", false);
            onlineButtons.Children.Add(OnlineImportToGameButton);
            actionGrid.Children.Add(onlineButtons);

            OnlineContent.Children.Add(actionGrid);

            return OnlineContent;
        }

        /// <summary>
        /// Same three-row layout as the online grid, but hidden at first because the online tab is
        /// the one shown on open.
        /// </summary>
        private Grid BuildLocalContent(NameScope nameScope)
        {
            LocalContent = Register(nameScope, "LocalContent", new Grid
            {
                IsVisible = false,
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            });

            var filterGrid = CreateFilterGrid();
            LocalListSelectionComboBox = Register(nameScope, "LocalListSelectionComboBox", CreateFilterComboBox());
            // FuncDataTemplate<object> matches items of any type, unlike the typed templates on
            // the other boxes.
            LocalListSelectionComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePlainText());
            filterGrid.Children.Add(LocalListSelectionComboBox);
            LocalSearchTextBox = Register(nameScope, "LocalSearchTextBox", CreateSearchTextBox());
            filterGrid.Children.Add(LocalSearchTextBox);
            LocalContent.Children.Add(filterGrid);

            LocalDungeonListBox = Register(nameScope, "LocalDungeonListBox", CreateDungeonListBox());
            LocalDungeonListBox.ItemTemplate = new FuncDataTemplate<LocalDungeonItem>((_, _) => CreateDungeonPanel());
            LocalContent.Children.Add(CreateListBorder(LocalDungeonListBox, 15));

            var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(actionGrid, 2);

            // The delete buttons go in column 0, the star column, aligned left, so they stay apart
            // from the Auto-width group on the right in column 1.
            var deleteButtons = CreateButtonPanel(0, HorizontalAlignment.Left);
            LocalDeleteListButton = CreateActionButton(nameScope, "LocalDeleteListButton", "Delete List",
                "Delete selected local dungeon list", true);
            deleteButtons.Children.Add(LocalDeleteListButton);
            LocalDeleteSelectedButton = CreateActionButton(nameScope, "LocalDeleteSelectedButton", "Delete Selected",
                "Delete selected dungeon from current list", false);
            deleteButtons.Children.Add(LocalDeleteSelectedButton);
            actionGrid.Children.Add(deleteButtons);

            var localButtons = CreateButtonPanel(1, HorizontalAlignment.Right);
            LocalEditButton = CreateActionButton(nameScope, "LocalEditButton", "Edit",
                "Edit selected dungeon's name and description", false);
            localButtons.Children.Add(LocalEditButton);
            LocalImportFileButton = CreateActionButton(nameScope, "LocalImportFileButton", "Import File",
                "Import a dungeon list file from another device", true);
            localButtons.Children.Add(LocalImportFileButton);
            LocalExportButton = CreateActionButton(nameScope, "LocalExportButton", "Export File",
                "Export current list as a file for transfer to other devices", true);
            localButtons.Children.Add(LocalExportButton);
            LocalUseInGameButton = CreateActionButton(nameScope, "LocalUseInGameButton", "Apply",
                "Apply selected dungeon to game (remember to Save Changes in main menu)", false);
            localButtons.Children.Add(LocalUseInGameButton);
            actionGrid.Children.Add(localButtons);

            LocalContent.Children.Add(actionGrid);

            return LocalContent;
        }

        /// <summary>
        /// Label above each header selector; the 5 px left margin lines its text up with the 5 px
        /// left margin of CreateHeaderComboBox.
        /// </summary>
        private static TextBlock CreateHeaderLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Brush(0xFFFFFFFF),
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(5, 0, 0, 5)
            };
        }

        private static ComboBox CreateHeaderComboBox()
        {
            return new ComboBox
            {
                Background = Brush(0xFF000000),
                Foreground = Brush(0xFFFFFFFF),
                BorderBrush = Brush(0xFF808080),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 5)
            };
        }

        /// <summary>
        /// Two equal star columns. The combo box gets a 5 px right margin and the search box a 5 px
        /// left margin, which leaves a 10 px gap centred between them.
        /// </summary>
        private static Grid CreateFilterGrid()
        {
            var filterGrid = new Grid
            {
                Margin = new Thickness(0, 10, 0, 10),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            Grid.SetRow(filterGrid, 0);
            return filterGrid;
        }

        /// <summary>
        /// Placed in column 0 of a filter grid; the caller adds it to the grid and sets its item
        /// template.
        /// </summary>
        private static ComboBox CreateFilterComboBox()
        {
            var comboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 5, 0),
                Background = Brush(0xFF222222),
                Foreground = Brush(0xFFFFFFFF)
            };
            Grid.SetColumn(comboBox, 0);
            return comboBox;
        }

        /// <summary>
        /// Always placed in column 1, next to the filter combo box. The watermark shows only while
        /// the box is empty.
        /// </summary>
        private static TextBox CreateSearchTextBox()
        {
            var textBox = new TextBox
            {
                Watermark = "Search...",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 0, 0, 0),
                Background = Brush(0xFF000000),
                Foreground = Brush(0xFFFFFFFF),
                BorderBrush = Brush(0xFFFFFFFF)
            };
            Grid.SetColumn(textBox, 1);
            return textBox;
        }

        /// <summary>
        /// Single selection, so at most one dungeon is selected at a time. The 0x00FFFFFF
        /// background has alpha 0 and is fully transparent, letting the 0x111111 fill of the
        /// surrounding border show through.
        /// </summary>
        private static ListBox CreateDungeonListBox()
        {
            var listBox = new ListBox
            {
                Background = Brush(0x00FFFFFF),
                Foreground = Brush(0xFFFFFFFF),
                SelectionMode = SelectionMode.Single
            };
            // These styles sit on the list box itself, so they reach only its own items and leave
            // the rest of the window alone.
            listBox.Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF222222))));
            listBox.Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":selected"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF333333))));
            return listBox;
        }

        /// <summary>
        /// Wraps the list in a 1 px white frame and puts it in row 1, the star row, so the list
        /// grows and shrinks with the window height.
        /// </summary>
        private static Border CreateListBorder(ListBox listBox, double bottomMargin)
        {
            var border = new Border
            {
                Background = Brush(0xFF111111),
                BorderBrush = Brush(0xFFFFFFFF),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, bottomMargin),
                Child = listBox
            };
            Grid.SetRow(border, 1);
            return border;
        }

        /// <summary>
        /// Horizontal strip with 10 px between buttons. The caller chooses the actionGrid column
        /// and the side it hugs.
        /// </summary>
        private static StackPanel CreateButtonPanel(int column, HorizontalAlignment alignment)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = alignment,
                Spacing = 10
            };
            Grid.SetColumn(panel, column);
            return panel;
        }

        /// <summary>
        /// Registers the button under the given name and adds the ActionButton class that gives it
        /// its look. It changes IsEnabled only when asked to disable, leaving the default of
        /// enabled otherwise, and the tooltip is attached in both cases.
        /// </summary>
        private static Button CreateActionButton(NameScope nameScope, string name, string content, string toolTip, bool isEnabled)
        {
            var button = Register(nameScope, name, new Button { Content = content });
            button.Classes.Add("ActionButton");
            if (!isEnabled)
            {
                button.IsEnabled = false;
            }
            ToolTip.SetTip(button, toolTip);
            return button;
        }

        /// <summary>
        /// Turns each (property, value) pair into a Setter on a style built from the selector
        /// function. With no pairs, the style matches elements but changes nothing. The values are
        /// stored as object, so each must match the property's type, for example 13d rather than 13
        /// for FontSize.
        /// </summary>
        private static Style CreateStyle(Func<Selector, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
            {
                style.Setters.Add(new Setter(property, value));
            }
            return style;
        }

        /// <summary>
        /// Gives the element its Name and records it in the scope under the same string, then
        /// returns the element so the call can wrap a constructor inline. Each name has to be
        /// unique within the scope.
        /// </summary>
        private static T Register<T>(NameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// The uint is read as 0xAARRGGBB, so 0xFF000000 is opaque black and a leading 00 gives
        /// full transparency. Each call creates a new immutable brush.
        /// </summary>
        private static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);
    }
}
