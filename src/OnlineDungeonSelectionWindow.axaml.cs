using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;


namespace DorriLio.AvaloniaGUI;

/// <summary>
/// Window to display and select online dungeons
/// </summary>
public partial class OnlineDungeonSelectionWindow : Window
{
    private List<DungeonCategory> _dungeonCategories;
    private List<DungeonInfo> _allDungeons;

    /// <summary>
    /// No categories are set here, so the list stays empty and the filter and selection handlers
    /// are never attached. Only the link and the XAML-wired close button respond, and the window
    /// cannot be dragged.
    /// </summary>
    public OnlineDungeonSelectionWindow()
    {
        InitializeComponent();
        InitializeNexusModsLink();
    }

    public OnlineDungeonSelectionWindow(List<DungeonCategory> dungeonCategories)
    {
        InitializeComponent();
        _dungeonCategories = dungeonCategories;

        // Initialize window moving functionality
        InitializeWindowMoving();

        // Initialize controls with data
        InitializeControls();

        // Initialize Nexus Mods link
        InitializeNexusModsLink();
    }

    /// <summary>
    /// Initialize window moving functionality
    /// </summary>
    private void InitializeWindowMoving()
    {
        // Controls are looked up by their XAML Name. A rename makes FindControl return null, and
        // the feature is then skipped without error.
        var titleBar = this.FindControl<Grid>("WindowTitleBar");
        var titleText = this.FindControl<TextBlock>("WindowTitleText");

        if (titleBar != null)
        {
            titleBar.PointerPressed += OnWindowPointerPressed;
        }

        if (titleText != null)
        {
            titleText.PointerPressed += OnWindowPointerPressed;
        }
    }

    /// <summary>
    /// Handle pointer pressed events for window moving
    /// </summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Check if it's a left button press
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsLeftButtonPressed)
        {
            // The window has no system chrome, so dragging the custom title bar or its text is the
            // only way to move it. Only the left button starts a drag.
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Initialize all controls with data
    /// </summary>
    private void InitializeControls()
    {
        var categoryComboBox = this.FindControl<ComboBox>("CategoryComboBox");
        var searchTextBox = this.FindControl<TextBox>("SearchTextBox");
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var cancelButton = this.FindControl<Button>("CancelButton");
        var importButton = this.FindControl<Button>("ImportButton");
        var saveLocalButton = this.FindControl<Button>("SaveLocalButton");

        // Initialize category combo box
        if (categoryComboBox != null && _dungeonCategories != null)
        {
            // This text, with the count of all dungeons, is also what FilterDungeons compares
            // against to mean "no category filter", so both places must stay identical.
            categoryComboBox.Items.Add($"All Categories ({_dungeonCategories.Sum(c => c.Dungeons.Count)} dungeons)");
            foreach (var category in _dungeonCategories)
            {
                categoryComboBox.Items.Add($"{category.Name} ({category.Dungeons.Count} dungeons)");
            }
            // The index is set before the handler is attached, so no filter pass runs during
            // setup. PopulateDungeonList fills the list below.
            categoryComboBox.SelectedIndex = 0;
            categoryComboBox.SelectionChanged += CategoryComboBox_SelectionChanged;
        }

        // Initialize search text box
        if (searchTextBox != null)
        {
            searchTextBox.TextChanged += SearchTextBox_TextChanged;
        }

        // Initialize dungeon list box
        if (dungeonListBox != null)
        {
            dungeonListBox.SelectionChanged += DungeonListBox_SelectionChanged;
        }

        // Initialize buttons
        if (cancelButton != null)
        {
            cancelButton.Click += CancelButton_Click;
        }

        if (importButton != null)
        {
            importButton.Click += ImportButton_Click;
            // This stays disabled until DungeonListBox_SelectionChanged sees a selection.
            importButton.IsEnabled = false; // Initially disabled until selection is made
        }

        if (saveLocalButton != null)
        {
            saveLocalButton.Click += SaveLocalButton_Click;
            saveLocalButton.IsEnabled = false; // Initially disabled until selection is made
        }

        // Populate dungeon list
        PopulateDungeonList();
    }

    /// <summary>
    /// Populate the dungeon list with all dungeons
    /// </summary>
    private void PopulateDungeonList()
    {
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var categoryComboBox = this.FindControl<ComboBox>("CategoryComboBox");
        var searchTextBox = this.FindControl<TextBox>("SearchTextBox");
        
        if (dungeonListBox == null || _dungeonCategories == null) return;

        // Every category's dungeons are flattened in category order. A dungeon listed in two
        // categories appears twice. FilterDungeons returns early while this is null.
        _allDungeons = _dungeonCategories.SelectMany(c => c.Dungeons).ToList();
        
        dungeonListBox.Items.Clear();
        foreach (var dungeon in _allDungeons)
        {
            dungeonListBox.Items.Add(dungeon);
        }
    }

    /// <summary>
    /// Handle category combo box selection changes
    /// </summary>
    private void CategoryComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        FilterDungeons();
    }

    /// <summary>
    /// Handle search text box changes
    /// </summary>
    private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        FilterDungeons();
    }

    /// <summary>
    /// Filter dungeons based on current search and category selection
    /// </summary>
    private void FilterDungeons()
    {
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var categoryComboBox = this.FindControl<ComboBox>("CategoryComboBox");
        var searchTextBox = this.FindControl<TextBox>("SearchTextBox");

        if (dungeonListBox == null || _allDungeons == null || _dungeonCategories == null) return;

        var searchText = searchTextBox?.Text?.ToLower() ?? string.Empty;
        var selectedCategory = categoryComboBox?.SelectedItem?.ToString() ?? string.Empty;

        // The category is recovered from the combo box text by cutting at " (", e.g. "Foo (12
        // dungeons)" gives "Foo". The search is case-insensitive because both sides are
        // lowercased, and an empty search matches every dungeon.
        var filteredDungeons = _allDungeons.Where(d =>
        {
            // Filter by category
            var categoryMatch = (selectedCategory == $"All Categories ({_allDungeons.Count} dungeons)") ||
                               _dungeonCategories.Any(c => c.Name == selectedCategory.Split(" (")[0] && c.Dungeons.Contains(d));

            // Filter by search text (search across glyph, description, and layers)
            var searchMatch = string.IsNullOrEmpty(searchText) ||
                             d.Glyph.ToLower().Contains(searchText) ||
                             d.Desc.ToLower().Contains(searchText) ||
                             d.Layers.Any(layer => layer.ToLower().Contains(searchText));

            return categoryMatch && searchMatch;
        }).ToList();

        // Rebuilding the items drops the current selection, and DungeonListBox_SelectionChanged
        // then disables the action buttons again.
        dungeonListBox.Items.Clear();
        foreach (var dungeon in filteredDungeons)
        {
            dungeonListBox.Items.Add(dungeon);
        }
    }

    /// <summary>
    /// Handle dungeon list box selection changes
    /// </summary>
    private void DungeonListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var importButton = this.FindControl<Button>("ImportButton");
        var saveLocalButton = this.FindControl<Button>("SaveLocalButton");

        // Any selected item enables both buttons. The click handlers still act only when it is a
        // DungeonInfo.
        bool isSelected = dungeonListBox?.SelectedItem != null;
        if (importButton != null)
        {
            importButton.IsEnabled = isSelected;
        }

        if (saveLocalButton != null)
        {
            saveLocalButton.IsEnabled = isSelected;
        }
    }

    /// <summary>
    /// Handle cancel button click
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Handle import button click
    /// </summary>
    private void ImportButton_Click(object? sender, RoutedEventArgs e)
    {
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var selectedDungeon = dungeonListBox?.SelectedItem as DungeonInfo;

        // Close with a value hands the dungeon back as the dialog result to the caller awaiting
        // ShowDialog.
        if (selectedDungeon != null)
        {
            // Close window and return selected dungeon
            Close(selectedDungeon);
        }
    }

    /// <summary>
    /// Handle save local button click
    /// </summary>
    private async void SaveLocalButton_Click(object? sender, RoutedEventArgs e)
    {
        var dungeonListBox = this.FindControl<ListBox>("DungeonListBox");
        var selectedDungeon = dungeonListBox?.SelectedItem as DungeonInfo;

        // The window stays open after saving, and nothing is shown on success, so the user can
        // store several dungeons in one visit.
        if (selectedDungeon != null)
        {
            // Create LocalDungeonItem from the selected online dungeon
            var localItem = new LocalDungeonItem
            {
                Name = selectedDungeon.Glyph,  // Using glyph as name
                Description = selectedDungeon.Desc,
                HexBytes = selectedDungeon.Bytes,
                Creator = "Imported from Morrow",
                CreatedDate = DateTime.Now
            };

            // Save the dungeon to local storage
            await LocalService.SaveDungeonAsync(localItem);
        }
    }

    /// <summary>
    /// Handle top close button click
    /// </summary>
    private void TopCloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Initialize Nexus Mods link functionality
    /// </summary>
    private void InitializeNexusModsLink()
    {
        var nexusModsLink = this.FindControl<Button>("NexusModsLink");
        if (nexusModsLink != null)
        {
            nexusModsLink.Click += OpenNexusModsLink;
        }
    }

    /// <summary>
    /// Open Nexus Mods link in browser
    /// </summary>
    private void OpenNexusModsLink(object? sender, RoutedEventArgs e)
    {
        // A missing browser or a launch failure is swallowed, so the dialog keeps working.
        // UseShellExecute is required on .NET for a URL to open in the default handler.
        try
        {
            // URL to open
            string url = "https://www.nexusmods.com/bloodborne/mods/121";

            // Open URL in default browser
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Silently fail if there's an error
        }
    }
}
