/*
 * Builds the main window's whole control tree in code. It has a black custom title bar with a
 * close button, and a selection area for the save folder, slot and headstone. Below that are two
 * tabs: simple rite and status pickers with a hex view, and an advanced property table with
 * paging. Then come a shared hex paste row, action buttons and a status line. Every control other
 * code must reach is registered by name in one NameScope, and the tab builders get the same
 * registration helper. Factory helpers style buttons the caller already named, while
 * AddWindowStyles installs styles whose class strings and names must match those used by the
 * builders.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace DorriLio.AvaloniaGUI
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Wraps a 32-bit ARGB value, with alpha in the top byte, in an immutable solid brush. For
        /// example, 0xFF000000 is opaque black, 0xFFFFFFFF is opaque white, and
        /// 0x00FFFFFF has alpha zero and paints nothing. Each call makes a new brush, and an
        /// immutable brush can be shared by many controls and setters.
        /// </summary>
        private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

        /// <summary>
        /// Avalonia calls the selector lambda with null as the starting selector. So x =&gt;
        /// x.OfType&lt;Button&gt;().Class("Apply") yields a selector matching buttons that carry
        /// the Apply class. A single tuple argument, such as pressedBackground in AddWindowStyles,
        /// binds to params as a one-element array.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            // Setters are added in the order given, and an empty array yields a style that matches
            // but changes nothing.
            foreach (var (property, value) in setters)
            {
                style.Setters.Add(new Setter(property, value));
            }
            return style;
        }

        /// <summary>
        /// The name scope is created first so the local Named helper can register each control as
        /// it is built; a repeated name makes Register throw. Converters go into Resources before
        /// any binding reads them by key. The apply-hex binding finds the paste box by ElementName,
        /// and the Dungeon Manager binding uses a #Name path; both carry the scope explicitly,
        /// since the window gets it only at the end. Named is passed to the tab builders as a Func,
        /// so their controls join this scope before Complete seals it.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            Width = 700;
            Height = 850;
            MinHeight = 850;
            Title = "ObsaRex Custom Chalices v0.3 - MAIN MENU";
            Background = Brush(0xFF000000);
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            SystemDecorations = SystemDecorations.BorderOnly;
            CanResize = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Resources.Add("ObjectToBoolConverter", new ObjectToBoolConverter());
            Resources.Add("StringToBoolConverter", new StringToBoolConverter());
            Resources.Add("ZebraRowConverter", new ZebraRowConverter());

            AddWindowStyles();

            // Root: title bar and content
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Content = rootGrid;

            var titleBar = Named(new Grid
            {
                Background = Brush(0xFF000000),
                Height = 40,
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            }, "WindowTitleBar");
            Grid.SetRow(titleBar, 0);
            rootGrid.Children.Add(titleBar);

            titleBar.Children.Add(Named(new TextBlock
            {
                Text = "ObsaRex Custom Chalices v0.31",
                Foreground = Brush(0xFFFFFFFF),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(15, 0, 0, 0),
                FontWeight = FontWeight.Bold
            }, "WindowTitleText"));

            var topCloseButton = Named(new Button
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
            }, "TopCloseButton");
            Grid.SetColumn(topCloseButton, 1);
            topCloseButton.Click += TopCloseButton_Click;
            ToolTip.SetTip(topCloseButton, "Close ObsaRex Custom Chalices");
            titleBar.Children.Add(topCloseButton);

            var mainGrid = new Grid
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*")
            };
            Grid.SetRow(mainGrid, 1);
            rootGrid.Children.Add(mainGrid);

            // Path, save slot and headstone selection
            var selectionGrid = new Grid
            {
                Margin = new Thickness(5, 5, 5, 3),
                ColumnDefinitions = new ColumnDefinitions("2*,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            Grid.SetRow(selectionGrid, 0);
            mainGrid.Children.Add(selectionGrid);

            var pathHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(pathHeaderGrid, 0);
            Grid.SetColumn(pathHeaderGrid, 0);
            selectionGrid.Children.Add(pathHeaderGrid);

            var pathModeLabel = Named(new TextBlock
            {
                Text = "shadPS4 PATH:",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 5),
                FontWeight = FontWeight.Bold
            }, "PathModeLabel");
            Grid.SetColumn(pathModeLabel, 0);
            pathHeaderGrid.Children.Add(pathModeLabel);

            var switchModeButton = Named(new Button
            {
                Content = "⇄",
                Width = 32,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 0, 5),
                Background = Brush(0xFF444444),
                Foreground = Brush(0xFFFFFFFF),
                BorderThickness = new Thickness(0)
            }, "SwitchModeButton");
            Grid.SetColumn(switchModeButton, 1);
            ToolTip.SetTip(switchModeButton, "Switch between shadPS4 folder and direct savefolder mode");
            pathHeaderGrid.Children.Add(switchModeButton);

            var saveSlotLabel = new TextBlock
            {
                Text = "SAVESLOT:",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(5, 0, 0, 5),
                FontWeight = FontWeight.Bold
            };
            Grid.SetRow(saveSlotLabel, 0);
            Grid.SetColumn(saveSlotLabel, 1);
            selectionGrid.Children.Add(saveSlotLabel);

            var headstoneLabel = new TextBlock
            {
                Text = "HEADSTONE:",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(5, 0, 0, 5),
                FontWeight = FontWeight.Bold
            };
            Grid.SetRow(headstoneLabel, 0);
            Grid.SetColumn(headstoneLabel, 2);
            selectionGrid.Children.Add(headstoneLabel);

            var folderPathTextBox = Named(new TextBox
            {
                IsReadOnly = false,
                Watermark = "Path to your shadPS4 folder",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            }, "ShadPS4FolderPathTextBox");
            Grid.SetRow(folderPathTextBox, 1);
            Grid.SetColumn(folderPathTextBox, 0);
            selectionGrid.Children.Add(folderPathTextBox);

            var saveFilesComboBox = Named(new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 5),
                ItemTemplate = new FuncDataTemplate<DiscoveredSaveFile>((file, _) => CreateDiscoveredSaveFileItem(file))
            }, "DiscoveredSaveFilesComboBox");
            saveFilesComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DiscoveredSaveFiles"));
            Grid.SetRow(saveFilesComboBox, 1);
            Grid.SetColumn(saveFilesComboBox, 1);
            selectionGrid.Children.Add(saveFilesComboBox);

            var headstoneComboBox = Named(new ComboBox
            {
                IsEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 5)
            }, "HeadstoneSelectionComboBox");
            Grid.SetRow(headstoneComboBox, 1);
            Grid.SetColumn(headstoneComboBox, 2);
            selectionGrid.Children.Add(headstoneComboBox);

            var folderButtonsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            Grid.SetRow(folderButtonsGrid, 2);
            Grid.SetColumn(folderButtonsGrid, 0);
            selectionGrid.Children.Add(folderButtonsGrid);

            var selectFolderButton = Named(new Button
            {
                Content = "Select FOLDER",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 5, 2.5, 5)
            }, "SelectShadPS4FolderButton");
            Grid.SetColumn(selectFolderButton, 0);
            ToolTip.SetTip(selectFolderButton, "Browse and select your shadPS4 installation folder");
            folderButtonsGrid.Children.Add(selectFolderButton);

            var setDefaultPathButton = Named(new Button
            {
                Content = "Set as DEFAULT",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2.5, 5, 0, 5)
            }, "SetDefaultShadPS4PathButton");
            Grid.SetColumn(setDefaultPathButton, 1);
            ToolTip.SetTip(setDefaultPathButton, "Save current path as default");
            folderButtonsGrid.Children.Add(setDefaultPathButton);

            var settingsButton = Named(new Button
            {
                Content = "SETTINGS",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0,
                Margin = new Thickness(5)
            }, "SettingsButton");
            Grid.SetRow(settingsButton, 2);
            Grid.SetColumn(settingsButton, 1);
            ToolTip.SetTip(settingsButton, "Open settings and backup configuration");
            selectionGrid.Children.Add(settingsButton);

            var headstoneButtonsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            Grid.SetRow(headstoneButtonsGrid, 2);
            Grid.SetColumn(headstoneButtonsGrid, 2);
            selectionGrid.Children.Add(headstoneButtonsGrid);

            var copyHeadstoneButton = Named(new Button
            {
                Content = "COPY",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 5, 2.5, 5)
            }, "CopyHeadstoneBytesButton");
            Grid.SetColumn(copyHeadstoneButton, 0);
            ToolTip.SetTip(copyHeadstoneButton, "Copy selected headstone hex data to clipboard");
            headstoneButtonsGrid.Children.Add(copyHeadstoneButton);

            var emptyHeadstoneButton = Named(new Button
            {
                Content = "DELETE",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2.5, 5, 5, 5)
            }, "EmptyHeadstoneButton");
            Grid.SetColumn(emptyHeadstoneButton, 1);
            ToolTip.SetTip(emptyHeadstoneButton, "Remove selected headstone dungeon)");
            headstoneButtonsGrid.Children.Add(emptyHeadstoneButton);

            // Tabs
            var tabControl = new TabControl
            {
                Margin = new Thickness(0, 5, 0, 5),
                TabStripPlacement = Dock.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetRow(tabControl, 1);
            tabControl.Styles.Add(CreateStyle(x => x.OfType<TabControl>(),
                (TabControl.TabStripPlacementProperty, Dock.Top)));
            tabControl.Styles.Add(CreateStyle(x => x.OfType<TabControl>().Template().OfType<WrapPanel>().Name("PART_HeaderPanel"),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
            tabControl.Styles.Add(CreateStyle(x => x.OfType<TabItem>(),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (Layoutable.MinWidthProperty, 120d),
                (Layoutable.MarginProperty, new Thickness(10, 0, 10, 0))));
            mainGrid.Children.Add(tabControl);

            tabControl.Items.Add(CreateSimpleTab(Named));
            tabControl.Items.Add(CreateAdvancedTab(Named));

            // Shared hex paste row
            var hexPasteGrid = new Grid
            {
                Margin = new Thickness(5, 15, 5, 10),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            Grid.SetRow(hexPasteGrid, 2);
            mainGrid.Children.Add(hexPasteGrid);

            var hexPasteTextBox = Named(new TextBox
            {
                Height = 40,
                Padding = new Thickness(10),
                FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                FontSize = 15,
                Watermark = "Paste hex bytes here...",
                Background = Brush(0xFF000000),
                Foreground = Brush(0xFFFFFFFF),
                BorderBrush = Brush(0xFFD3D3D3),
                VerticalContentAlignment = VerticalAlignment.Center
            }, "SharedHexPasteTextBox");
            Grid.SetColumn(hexPasteTextBox, 0);
            hexPasteGrid.Children.Add(hexPasteTextBox);

            var applyHexButton = Named(new Button
            {
                Content = "APPLY",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Width = 80
            }, "SharedApplyHexButton");
            Grid.SetColumn(applyHexButton, 1);
            applyHexButton.Bind(InputElement.IsEnabledProperty, new Binding("Text")
            {
                ElementName = "SharedHexPasteTextBox",
                NameScope = new WeakReference<INameScope?>(nameScope),
                Converter = (IValueConverter?)Resources["StringToBoolConverter"]
            });
            applyHexButton.Classes.Add("AppButton");
            applyHexButton.Classes.Add("Apply");
            ToolTip.SetTip(applyHexButton, "Apply pasted hex data to replace current headstone");
            hexPasteGrid.Children.Add(applyHexButton);

            // Dungeon and save actions
            var actionsGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 5, 5, 10),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            Grid.SetRow(actionsGrid, 3);
            mainGrid.Children.Add(actionsGrid);

            var dungeonButtonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            Grid.SetColumn(dungeonButtonsPanel, 0);
            actionsGrid.Children.Add(dungeonButtonsPanel);

            var dungeonManagerButton = Named(new Button { Content = "Dungeon Manager" }, "ImportOnlineDungeonButton");
            dungeonManagerButton.Bind(InputElement.IsEnabledProperty, new Binding("#DiscoveredSaveFilesComboBox.SelectedItem")
            {
                NameScope = new WeakReference<INameScope?>(nameScope),
                Converter = (IValueConverter?)Resources["ObjectToBoolConverter"]
            });
            dungeonManagerButton.Click += ImportOnlineDungeonButton_Click;
            ToolTip.SetTip(dungeonManagerButton, "Open Dungeon Manager to browse online glyphs and manage local collections");
            dungeonButtonsPanel.Children.Add(dungeonManagerButton);

            var saveLocalButton = Named(new Button
            {
                Content = "Save LOCALLY",
                Background = Brush(0xFF666666),
                Foreground = Brush(0xFFFFFFFF)
            }, "SaveLocalDungeonButton");
            ToolTip.SetTip(saveLocalButton, "Save current dungeon to your local collection");
            dungeonButtonsPanel.Children.Add(saveLocalButton);

            var browseLocalButton = Named(new Button
            {
                Content = "Browse LOCAL",
                Background = Brush(0xFF666666),
                Foreground = Brush(0xFFFFFFFF)
            }, "BrowseLocalDungeonsButton");
            ToolTip.SetTip(browseLocalButton, "Browse your local collections and use a dungeon in the selected headstone");
            dungeonButtonsPanel.Children.Add(browseLocalButton);

            var revertButton = Named(new Button
            {
                Content = "Discard CHANGES",
                IsEnabled = false,
                Margin = new Thickness(0, 0, 10, 0)
            }, "RevertChangesButton");
            Grid.SetColumn(revertButton, 2);
            ToolTip.SetTip(revertButton, "Discard all unsaved changes");
            actionsGrid.Children.Add(revertButton);

            var saveChangesButton = Named(new Button
            {
                Content = "Save CHANGES",
                IsEnabled = false
            }, "SaveChangesButton");
            Grid.SetColumn(saveChangesButton, 3);
            ToolTip.SetTip(saveChangesButton, "Save all changes to selected savefile");
            actionsGrid.Children.Add(saveChangesButton);

            var statusTextBlock = Named(new TextBlock
            {
                Text = "Status: Ready",
                Margin = new Thickness(5, 5, 5, 8),
                Foreground = Brush(0xFF808080)
            }, "StatusTextBlock");
            Grid.SetRow(statusTextBlock, 4);
            mainGrid.Children.Add(statusTextBlock);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Builds the SIMPLE tab: rite and status pickers on top and the selected headstone's hex
        /// text below. The named argument is InitializeComponent's Named helper, converted to a
        /// Func with T fixed as StyledElement.
        /// </summary>
        private TabItem CreateSimpleTab(Func<StyledElement, string, StyledElement> named)
        {
            // The cast back to T cannot fail, because the helper returns the very element it was
            // given.
            T Named<T>(T element, string name) where T : StyledElement => (T)named(element, name);

            var simpleTab = new TabItem
            {
                Header = "SIMPLE",
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // Row 0 holds the options, and the star row 1 gives the hex view all remaining height.
            var simpleGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            simpleTab.Content = simpleGrid;

            // The options sit in a scroll viewer, so the six pickers stay reachable when the tab
            // is short.
            var optionsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 5)
            };
            Grid.SetRow(optionsScroll, 0);
            simpleGrid.Children.Add(optionsScroll);

            // The 2*,* columns split the width two to one between rites and status. At 600 pixels
            // that is 400 and 200, before margins.
            var optionsGrid = new Grid
            {
                Margin = new Thickness(0, 5, 0, 5),
                ColumnDefinitions = new ColumnDefinitions("2*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            optionsScroll.Content = optionsGrid;

            // Rites
            var ritesBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderBrush = Brush(0xFFD3D3D3),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 5, 0)
            };
            // The SimpleBorder class pulls in the window style with a dark background and rounded
            // corners. The brush and thickness set above are local values and take precedence over
            // the same properties in that style.
            ritesBorder.Classes.Add("SimpleBorder");
            Grid.SetRow(ritesBorder, 1);
            Grid.SetColumn(ritesBorder, 0);
            optionsGrid.Children.Add(ritesBorder);

            // The three rows are slots 1 and 2, then slots 3 and 4, then the apply button.
            var ritesGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            ritesBorder.Child = ritesGrid;

            var ritesTopRow = new Grid
            {
                Margin = new Thickness(0, 0, 0, 5),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            Grid.SetRow(ritesTopRow, 0);
            ritesGrid.Children.Add(ritesTopRow);

            // The combo box is registered before it is wrapped, so the named instance is the one
            // that ends up inside the panel.
            var riteSlot1ComboBox = Named(new ComboBox { VerticalAlignment = VerticalAlignment.Top }, "RiteSlot1ComboBox");
            var riteSlot1Panel = CreateOptionPanel("RITESLOT 1 (Fetid):", VerticalAlignment.Top, riteSlot1ComboBox);
            riteSlot1Panel.Margin = new Thickness(0, 0, 2.5, 0);
            Grid.SetColumn(riteSlot1Panel, 0);
            ritesTopRow.Children.Add(riteSlot1Panel);

            var riteSlot2Panel = CreateOptionPanel("RITESLOT 2 (Rotted):", VerticalAlignment.Center, Named(new ComboBox(), "RiteSlot2ComboBox"));
            riteSlot2Panel.Margin = new Thickness(2.5, 0, 0, 0);
            Grid.SetColumn(riteSlot2Panel, 1);
            ritesTopRow.Children.Add(riteSlot2Panel);

            var ritesBottomRow = new Grid
            {
                Margin = new Thickness(0, 0, 0, 5),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            Grid.SetRow(ritesBottomRow, 1);
            ritesGrid.Children.Add(ritesBottomRow);

            var riteSlot3Panel = CreateOptionPanel("RITESLOT 3 (Cursed):", VerticalAlignment.Center, Named(new ComboBox(), "RiteSlot3ComboBox"));
            riteSlot3Panel.Margin = new Thickness(0, 0, 2.5, 0);
            Grid.SetColumn(riteSlot3Panel, 0);
            ritesBottomRow.Children.Add(riteSlot3Panel);

            var riteSlot4Panel = CreateOptionPanel("RITESLOT 4 (Sinister):", VerticalAlignment.Center, Named(new ComboBox(), "RiteSlot4ComboBox"));
            riteSlot4Panel.Margin = new Thickness(2.5, 0, 0, 0);
            Grid.SetColumn(riteSlot4Panel, 1);
            ritesBottomRow.Children.Add(riteSlot4Panel);

            // Right alignment pushes the apply button against the border's right edge.
            var applyRitesRow = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(applyRitesRow, 2);
            // Named registers the bare button first. CreateApplyButton then fills in the caption,
            // size, classes and tooltip on that same instance.
            applyRitesRow.Children.Add(CreateApplyButton(Named(new Button(), "ApplyRitesButton"),
                "Apply selected rites configuration to current headstone"));
            ritesGrid.Children.Add(applyRitesRow);

            // Status
            var statusBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderBrush = Brush(0xFFD3D3D3),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(5, 0, 0, 0)
            };
            statusBorder.Classes.Add("SimpleBorder");
            Grid.SetRow(statusBorder, 1);
            Grid.SetColumn(statusBorder, 1);
            optionsGrid.Children.Add(statusBorder);

            // The rows are the fourth layer picker, the poison picker and the apply button.
            var statusGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            statusBorder.Child = statusGrid;

            // Passing null leaves the label's vertical alignment at its default.
            var fourthLayerPanel = CreateOptionPanel("4TH LAYER:", null, Named(new ComboBox(), "FourthLayerStatusComboBox"));
            fourthLayerPanel.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(fourthLayerPanel, 0);
            statusGrid.Children.Add(fourthLayerPanel);

            var poisonPanel = CreateOptionPanel("POISON:", null, Named(new ComboBox(), "PoisonStatusComboBox"));
            poisonPanel.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(poisonPanel, 1);
            statusGrid.Children.Add(poisonPanel);

            var applyStatusRow = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(applyStatusRow, 2);
            applyStatusRow.Children.Add(CreateApplyButton(Named(new Button(), "ApplyStatusButton"),
                "Apply selected 4th layer and poison status to current headstone"));
            statusGrid.Children.Add(applyStatusRow);

            // Hex info
            var hexScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // Both scroll bars are automatic, so long unwrapped hex lines scroll sideways instead
            // of breaking.
            Grid.SetRow(hexScroll, 1);
            simpleGrid.Children.Add(hexScroll);

            // Rows are the dungeon type line, the join requirements line, and then the dump, which
            // takes the rest of the height.
            var hexGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                RowDefinitions = new RowDefinitions("Auto,Auto,*")
            };
            hexScroll.Content = hexGrid;

            var dungeonTypeInfo = Named(new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFFFFFFF),
                Margin = new Thickness(0, 0, 0, 2),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center
            }, "DungeonTypeHexInfoTextBlock");
            Grid.SetRow(dungeonTypeInfo, 0);
            hexGrid.Children.Add(dungeonTypeInfo);

            var joinReqsInfo = Named(new TextBlock
            {
                Foreground = Brush(0xFFD3D3D3),
                Margin = new Thickness(0, 0, 0, 5),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center
            }, "JoinReqsHexInfoTextBlock");
            Grid.SetRow(joinReqsInfo, 1);
            hexGrid.Children.Add(joinReqsInfo);

            // The dump is read-only and does not wrap, so each hex line stays on one row.
            // MinHeight 150 keeps a visible box where the watermark shows when nothing is
            // selected.
            var rawHexDump = Named(new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas, Courier New, Lucida Console, Monaco, monospace"),
                FontSize = 15,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Watermark = "Hex data of selected headstone will appear here.",
                MinHeight = 150
            }, "RawHexDumpTextBox");
            Grid.SetRow(rawHexDump, 2);
            hexGrid.Children.Add(rawHexDump);

            return simpleTab;
        }

        /// <summary>
        /// Builds the ADVANCED tab: a bordered area holding two property pages stacked in one cell,
        /// and a footer with two link buttons and page controls. Page 2 starts hidden, and both
        /// pages are registered by name, so a page is shown by toggling IsVisible on
        /// PropertiesPage1 and PropertiesPage2.
        /// </summary>
        private TabItem CreateAdvancedTab(Func<StyledElement, string, StyledElement> named)
        {
            T Named<T>(T element, string name) where T : StyledElement => (T)named(element, name);

            var advancedTab = new TabItem
            {
                Header = "ADVANCED",
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // The star row 0 holds the properties, and Auto row 1 sizes the footer to its 48-pixel
            // height plus margins.
            var advancedGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            advancedTab.Content = advancedGrid;

            // MinHeight 410 with top alignment keeps the property area a steady size whether a
            // page holds many rows or few.
            var propertiesBorder = new Border
            {
                Padding = new Thickness(15),
                Margin = new Thickness(0, 10, 0, 5),
                MinHeight = 410,
                BorderBrush = Brush(0xFFD3D3D3),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Background = Brush(0xFF111111),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(propertiesBorder, 0);
            advancedGrid.Children.Add(propertiesBorder);

            // A grid with no row or column definitions puts every child in the same cell. The two
            // pages overlap, and only visibility decides which one shows.
            var pagesGrid = new Grid();
            propertiesBorder.Child = pagesGrid;

            // Page 1
            var page1 = Named(new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 0, 5)
            }, "PropertiesPage1");
            pagesGrid.Children.Add(page1);

            var page1Panel = new StackPanel { Spacing = 2 };
            page1.Content = page1Panel;
            // Each page gets its own header instance, because a control can have only one parent.
            page1Panel.Children.Add(CreatePropertiesHeader());

            // These column widths must stay equal to CreatePropertiesHeader's "30,160,3*,70,70" so
            // that each row cell lines up under its header.
            var propertiesGrid1 = Named(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("30,160,3*,70,70"),
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brush(0xFF222222)
            }, "PropertiesGrid1");
            page1Panel.Children.Add(propertiesGrid1);

            var rowNumber = new TextBlock
            {
                Text = "1",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(0xFFFFFFFF)
            };
            Grid.SetColumn(rowNumber, 0);
            propertiesGrid1.Children.Add(rowNumber);

            var propertyName = new TextBlock
            {
                Text = "MapHex",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(0xFFFFFFFF)
            };
            Grid.SetColumn(propertyName, 1);
            ToolTip.SetTip(propertyName, "Map layout identifier for dungeon");
            propertiesGrid1.Children.Add(propertyName);

            // A monospaced font keeps the hex byte pairs in fixed columns.
            var propertyValue = new TextBlock
            {
                Text = "[ 1D 32 00 21 ]",
                FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(0xFFD3D3D3)
            };
            Grid.SetColumn(propertyValue, 2);
            propertiesGrid1.Children.Add(propertyValue);

            var editButton = new Button
            {
                Content = "EDIT",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(editButton, 4);
            // The AppButton and Edit classes select the window styles that give the dark look and
            // a 60-pixel width, which sits inside the 70-pixel Edit column.
            editButton.Classes.Add("AppButton");
            editButton.Classes.Add("Edit");
            ToolTip.SetTip(editButton, "Edit this property value");
            propertiesGrid1.Children.Add(editButton);

            // Page 2
            var page2 = Named(new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 0, 5),
                IsVisible = false
            }, "PropertiesPage2");
            pagesGrid.Children.Add(page2);

            var page2Panel = new StackPanel { Spacing = 2 };
            page2.Content = page2Panel;
            page2Panel.Children.Add(CreatePropertiesHeader());

            // Links and paging
            var footerBorder = new Border
            {
                Background = Brush(0x00FFFFFF),
                Margin = new Thickness(0, 12, 0, 10),
                Height = 48
            };
            Grid.SetRow(footerBorder, 1);
            advancedGrid.Children.Add(footerBorder);

            // Two equal columns put the links on the left and the paging controls on the right.
            var footerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Margin = new Thickness(15, 0, 15, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            footerBorder.Child = footerGrid;

            var linksPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 8
            };
            Grid.SetColumn(linksPanel, 0);
            footerGrid.Children.Add(linksPanel);

            // The name is registered first, so the name-based pointerover and pressed styles in
            // AddWindowStyles, which match these exact names, apply to this button.
            linksPanel.Children.Add(CreateLinkButton(Named(new Button(), "HexResearchCentralLink"),
                "HEX Research Central", "Documentation about ALL HEX values"));
            linksPanel.Children.Add(CreateLinkButton(Named(new Button(), "ChaliceDungeonExplorationLink"),
                "CHALICE DUNGEON Exploration", "Documentation for ALL Chalice Dungeon GLYPHS"));

            var pagingPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            Grid.SetColumn(pagingPanel, 1);
            footerGrid.Children.Add(pagingPanel);

            // The indicator starts as page 1 of 2, in line with page 1 being the visible page at
            // first.
            pagingPanel.Children.Add(Named(new TextBlock
            {
                Text = "Page 1/2",
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush(0xFFFFFFFF),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            }, "PageIndicatorTextBlock"));

            var prevPageButton = CreatePageButton(Named(new Button(), "PrevPageButton"), "‹", "Go to previous page of strings");
            // The right margin of 8 adds to the panel's spacing of 8, leaving 16 pixels between
            // the two arrows.
            prevPageButton.Margin = new Thickness(0, 0, 8, 0);
            pagingPanel.Children.Add(prevPageButton);

            // Both page buttons are also matched by name in AddWindowStyles for their hover
            // background.
            pagingPanel.Children.Add(CreatePageButton(Named(new Button(), "NextPageButton"), "›", "Go to next page of strings"));

            return advancedTab;
        }

        /// <summary>
        /// Places a bold white label above a combo box in a top-aligned stack panel. The combo box
        /// is changed in place, set to stretch with a dark background and white text, so the
        /// instance the caller registered by name is the one shown.
        /// </summary>
        private static StackPanel CreateOptionPanel(string label, VerticalAlignment? labelAlignment, ComboBox comboBox)
        {
            var labelBlock = new TextBlock
            {
                Text = label,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 0, 5),
                Foreground = Brush(0xFFFFFFFF)
            };
            // Only a given alignment is applied; null keeps the TextBlock default.
            if (labelAlignment.HasValue)
            {
                labelBlock.VerticalAlignment = labelAlignment.Value;
            }

            // These are local values on the combo box, so they hold even where a window style
            // targets combo boxes.
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            comboBox.Background = Brush(0xFF222222);
            comboBox.Foreground = Brush(0xFFFFFFFF);

            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            panel.Children.Add(labelBlock);
            panel.Children.Add(comboBox);
            return panel;
        }

        /// <summary>
        /// Turns a button that is already named into an 80-pixel APPLY button. The AppButton and
        /// Apply classes let the window styles supply its padding, colors and hover and pressed
        /// backgrounds.
        /// </summary>
        private static Button CreateApplyButton(Button button, string toolTip)
        {
            button.Content = "APPLY";
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Margin = new Thickness(8, 0, 2, 0);
            button.Width = 80;
            button.Classes.Add("AppButton");
            button.Classes.Add("Apply");
            ToolTip.SetTip(button, toolTip);
            return button;
        }

        /// <summary>
        /// Sets the caption, hand cursor and tooltip for a footer link on the button the caller
        /// already named, and tags it with the BlueActionButton class.
        /// </summary>
        private static Button CreateLinkButton(Button button, string text, string toolTip)
        {
            button.Content = text;
            button.Classes.Add("BlueActionButton");
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(button, toolTip);
            return button;
        }

        /// <summary>
        /// Makes a square 38-by-38 arrow button, dark and borderless with rounded corners, on the
        /// button the caller already named. All of these are set as local values.
        /// </summary>
        private static Button CreatePageButton(Button button, string symbol, string toolTip)
        {
            button.Content = symbol;
            button.Width = 38;
            button.Height = 38;
            button.FontSize = 20;
            button.FontWeight = FontWeight.Bold;
            button.Background = Brush(0xFF222222);
            button.BorderBrush = Brush(0x00FFFFFF);
            button.BorderThickness = new Thickness(0);
            button.CornerRadius = new CornerRadius(6);
            button.Foreground = Brush(0xFFFFFFFF);
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(button, toolTip);
            return button;
        }

        /// <summary>
        /// Builds the five-cell table header (#, Property, Hex Value, Copy, Edit) with the same
        /// column layout as the property rows. Fixed widths add up to 30+160+70+70 = 330, so a
        /// 600-pixel row leaves 270 pixels for Hex Value.
        /// </summary>
        private static Border CreatePropertiesHeader()
        {
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("30,160,3*,70,70") };
            headerGrid.Children.Add(CreateHeaderCell("#", 0, false));
            headerGrid.Children.Add(CreateHeaderCell("Property", 1, false));
            headerGrid.Children.Add(CreateHeaderCell("Hex Value", 2, false));
            headerGrid.Children.Add(CreateHeaderCell("Copy", 3, true));
            headerGrid.Children.Add(CreateHeaderCell("Edit", 4, true));

            return new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Background = Brush(0xFF222222),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 8, 0, 8),
                Child = headerGrid
            };
        }

        /// <summary>
        /// Bold white header text goes into the given column. Centered is true only for Copy and
        /// Edit, so those labels sit over the centered buttons in the rows below.
        /// </summary>
        private static TextBlock CreateHeaderCell(string text, int column, bool centered)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFFFFFFF),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15
            };
            if (centered)
            {
                cell.HorizontalAlignment = HorizontalAlignment.Center;
            }
            Grid.SetColumn(cell, column);
            return cell;
        }

        /// <summary>
        /// Adds the window-wide styles. When several matching styles in one collection set the same
        /// property, the later one wins, so the general Button style comes first and class-specific
        /// ones follow. Shared setter groups are declared once and combined per style.
        /// </summary>
        private void AddWindowStyles()
        {
            // Holds the shape shared by the styled buttons: font 13, padding 12 by 8, minimum
            // height 32, a 1-pixel border and radius 4.
            var buttonLook = new (AvaloniaProperty Property, object Value)[]
            {
                (TemplatedControl.FontSizeProperty, 13d),
                (TemplatedControl.FontWeightProperty, FontWeight.Normal),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                (TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                (Layoutable.MinHeightProperty, 32d),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
            };
            // Gives a dark gray background, white text and a mid-gray border.
            var darkButtonColors = new (AvaloniaProperty Property, object Value)[]
            {
                (TemplatedControl.BackgroundProperty, Brush(0xFF333333)),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF)),
                (TemplatedControl.BorderBrushProperty, Brush(0xFF555555))
            };
            // Hover raises each channel one step, from 0x33 to 0x44 for the background and from
            // 0x55 to 0x66 for the border.
            var hoverColors = new (AvaloniaProperty Property, object Value)[]
            {
                (TemplatedControl.BackgroundProperty, Brush(0xFF444444)),
                (TemplatedControl.BorderBrushProperty, Brush(0xFF666666))
            };
            (AvaloniaProperty, object) pressedBackground = (TemplatedControl.BackgroundProperty, Brush(0xFF222222));
            (AvaloniaProperty, object) editWidth = (Layoutable.WidthProperty, 60d);

            // Sets centered content and normal 13-point text on every button. A style setter
            // outranks an inherited value, so this also overrides the bold FontWeight the tab
            // items set, which would otherwise pass down to the buttons inside them.
            Styles.Add(CreateStyle(x => x.OfType<Button>(),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                (TemplatedControl.FontSizeProperty, 13d),
                (TemplatedControl.FontWeightProperty, FontWeight.Normal)));

            // AppButton alone gives only the shape; a second class, Apply or Edit, adds the
            // colors.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton"), buttonLook));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Apply"), darkButtonColors));
            // Class(":pointerover") matches the pseudo-class Avalonia sets while the pointer is
            // over the control, and ":pressed" matches while it is held down.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Apply").Class(":pointerover"), hoverColors));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Apply").Class(":pressed"), pressedBackground));
            // Append returns a new sequence, so darkButtonColors itself stays three entries long
            // for the other styles that reuse it.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Edit"),
                darkButtonColors.Append(editWidth).ToArray()));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Edit").Class(":pointerover"), hoverColors));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("AppButton").Class("Edit").Class(":pressed"), pressedBackground));

            // SimpleTabButton and EditButton put shape and colors into one class, unlike the
            // AppButton pairs that need two classes.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("SimpleTabButton"),
                buttonLook.Concat(darkButtonColors).ToArray()));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("SimpleTabButton").Class(":pointerover"), hoverColors));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("SimpleTabButton").Class(":pressed"), pressedBackground));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton"),
                buttonLook.Concat(darkButtonColors).Append(editWidth).ToArray()));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton").Class(":pointerover"), hoverColors));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("EditButton").Class(":pressed"), pressedBackground));

            // Any Border with the SimpleBorder class gets a near-black background, a white 1-pixel
            // border and an 8-pixel corner radius.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("SimpleBorder"),
                (Border.BackgroundProperty, Brush(0xFF111111)),
                (Border.BorderBrushProperty, Brush(0xFFFFFFFF)),
                (Border.BorderThicknessProperty, new Thickness(1)),
                (Border.CornerRadiusProperty, new CornerRadius(8))));

            // These styles match by Name, so renaming the link buttons in CreateAdvancedTab would
            // drop their white hover and pressed text.
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "HexResearchCentralLink").Class(":pointerover"),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "ChaliceDungeonExplorationLink").Class(":pointerover"),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "HexResearchCentralLink").Class(":pressed"),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "ChaliceDungeonExplorationLink").Class(":pressed"),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "PrevPageButton").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF333333))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().PropertyEquals(StyledElement.NameProperty, "NextPageButton").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF333333))));

            // The Template() step reaches into the window's control template to style named parts
            // black with white text. A selector naming a part the current template lacks matches
            // nothing.
            Styles.Add(CreateStyle(x => x.OfType<Window>(),
                (TemplatedControl.BackgroundProperty, Brush(0xFF000000))));
            Styles.Add(CreateStyle(x => x.OfType<Window>().Template().OfType<Border>().Name("PART_TitleBarBackground"),
                (Border.BackgroundProperty, Brush(0xFF000000))));
            Styles.Add(CreateStyle(x => x.OfType<Window>().Template().OfType<Border>().Name("PART_TitleBar"),
                (Border.BackgroundProperty, Brush(0xFF000000))));
            Styles.Add(CreateStyle(x => x.OfType<Window>().Template().OfType<Button>().Class("titleBarButton"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF000000)),
                (TemplatedControl.ForegroundProperty, Brush(0xFFFFFFFF))));
            Styles.Add(CreateStyle(x => x.OfType<Window>().Template().OfType<TextBlock>().Name("PART_TitleTextBlock"),
                (TextBlock.ForegroundProperty, Brush(0xFFFFFFFF))));
        }
    }
}
