/*
 * Lets the user browse locally saved dungeon lists, filter a list's dungeons by name or creator,
 * import dungeons from JSON files, export or delete them, and pick one to hand back to whoever
 * opened the window. LoadListsAsync fills _allLists from LocalService and rebuilds the combo box
 * with one entry per list in the same order, so a combo index is also an index into _allLists.
 * Choosing a combo entry sets _selectedList and copies its dungeons into _allDungeons and
 * _filteredDungeons. The search box narrows _filteredDungeons, the list box shows it, and the list
 * box selection drives the action buttons and SelectedDungeon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace DorriLio.AvaloniaGUI;

public partial class LocalDungeonBrowserWindow : Window
{
    private TextBox _searchTextBox = null!;
    private ListBox _dungeonListBox = null!;
    private TextBlock _statusTextBlock = null!;
    private Button _exportSelectedButton = null!;
    private Button _importSelectedButton = null!;
    private ComboBox _listSelectionComboBox = null!;
    private Button _deleteListButton = null!;
    private Button _deleteDungeonButton = null!;
    
    /// <summary>
    /// Follows the list box selection and becomes null when it clears; it is also set just before
    /// the window closes with a chosen dungeon.
    /// </summary>
    public LocalDungeonItem? SelectedDungeon { get; private set; }
    
    /// <summary>
    /// Kept in step with the combo box items by UpdateListComboBox, which is why handlers index
    /// this list with the combo's SelectedIndex.
    /// </summary>
    private List<LocalDungeonList> _allLists = new();
    /// <summary>
    /// A copy of the selected list's dungeons; _filteredDungeons holds the subset that matches the
    /// search text and is what the list box displays.
    /// </summary>
    private List<LocalDungeonItem> _allDungeons = new();
    private List<LocalDungeonItem> _filteredDungeons = new();
    private LocalDungeonList? _selectedList = null;

    public LocalDungeonBrowserWindow()
    {
        InitializeComponent();
        InitializeControls();
        // Not awaited, so the constructor returns once loading hits its first await;
        // LoadListsAsync catches its own exceptions and reports them in the status text.
        LoadListsAsync();
    }

    /// <summary>
    /// Has to run after InitializeComponent, because FindControl looks up controls by the names in
    /// the loaded XAML; the null-forgiving operators assume every name is present.
    /// </summary>
    private void InitializeControls()
    {
        // Get references to controls
        _searchTextBox = this.FindControl<TextBox>("SearchTextBox")!;
        _dungeonListBox = this.FindControl<ListBox>("DungeonListBox")!;
        _statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock")!;
        _exportSelectedButton = this.FindControl<Button>("ExportSelectedButton")!;
        _importSelectedButton = this.FindControl<Button>("ImportSelectedButton")!;
        _listSelectionComboBox = this.FindControl<ComboBox>("ListSelectionComboBox")!;
        _deleteListButton = this.FindControl<Button>("DeleteListButton")!;
        _deleteDungeonButton = this.FindControl<Button>("DeleteDungeonButton")!;
        
        // Get references to other buttons
        var refreshButton = this.FindControl<Button>("RefreshButton")!;
        var importFileButton = this.FindControl<Button>("ImportFileButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;
        var topCloseButton = this.FindControl<Button>("TopCloseButton")!;
        
        // Wire up search functionality
        _searchTextBox.TextChanged += SearchTextBox_TextChanged;
        _dungeonListBox.SelectionChanged += DungeonListBox_SelectionChanged;
        _listSelectionComboBox.SelectionChanged += ListSelectionComboBox_SelectionChanged;
        refreshButton.Click += RefreshButton_Click;
        importFileButton.Click += ImportFileButton_Click;
        _exportSelectedButton.Click += ExportSelectedButton_Click;
        _importSelectedButton.Click += ImportSelectedButton_Click;
        _deleteListButton.Click += DeleteListButton_Click;
        _deleteDungeonButton.Click += DeleteDungeonButton_Click;
        
        // Wire up cancel buttons
        cancelButton.Click += (s, e) => this.Close();
        topCloseButton.Click += (s, e) => this.Close();
        
        // Initially disable buttons
        _exportSelectedButton.IsEnabled = false;
        _importSelectedButton.IsEnabled = false;
        _deleteListButton.IsEnabled = false;
        _deleteDungeonButton.IsEnabled = false;
    }
    
    /// <summary>
    /// Only a left-button press starts a window drag, so right-clicks on the title bar do not move
    /// it.
    /// </summary>
    private void WindowTitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Allow dragging the window via the title bar
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            this.BeginMoveDrag(e);
        }
    }

    private async Task LoadListsAsync()
    {
        try
        {
            _statusTextBlock.Text = "Loading lists...";
            
            // Get lists from local service
            _allLists = await LocalService.LoadAllListsAsync();
            
            UpdateListComboBox();
            
            // Select the first list by default
            if (_allLists.Count > 0)
            {
                _listSelectionComboBox.SelectedIndex = 0;
            }
            
            _statusTextBlock.Text = $"Loaded {_allLists.Count} lists";
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Error loading lists: {ex.Message}";
        }
    }
    
    /// <summary>
    /// Items are display strings rather than list objects; for example, a list named Caves holding
    /// 3 dungeons shows as "Caves (3 dungeons)". The handlers map back to a list only through the
    /// shared index.
    /// </summary>
    private void UpdateListComboBox()
    {
        _listSelectionComboBox.Items.Clear();
        
        foreach (var list in _allLists)
        {
            _listSelectionComboBox.Items.Add($"{list.Name} ({list.Dungeons.Count} dungeons)");
        }
    }
    
    /// <summary>
    /// Does all its work synchronously and returns an already completed task, so callers that await
    /// it continue at once.
    /// </summary>
    private Task LoadDungeonsForSelectedListAsync()
    {
        if (_selectedList == null)
        {
            _allDungeons.Clear();
            _filteredDungeons.Clear();
            UpdateDungeonList();
            return Task.CompletedTask;
        }
        
        try
        {
            _statusTextBlock.Text = "Loading dungeons...";
            
            // Get dungeons from selected list
            _allDungeons = _selectedList.Dungeons.ToList();
            _filteredDungeons = _allDungeons.ToList();
            
            UpdateDungeonList();
            
            _statusTextBlock.Text = $"Loaded {_allDungeons.Count} dungeons from {_selectedList.Name}";
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Error loading dungeons: {ex.Message}";
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds the dungeon objects themselves, which is why the selection handlers can cast
    /// SelectedItem to LocalDungeonItem. With 10 dungeons and 4 matches the status reads "Showing 4
    /// of 10 dungeons".
    /// </summary>
    private void UpdateDungeonList()
    {
        _dungeonListBox.Items.Clear();
        
        foreach (var dungeon in _filteredDungeons)
        {
            _dungeonListBox.Items.Add(dungeon);
        }
        
        _statusTextBlock.Text = _filteredDungeons.Count == _allDungeons.Count 
            ? $"Showing {_filteredDungeons.Count} dungeons"
            : $"Showing {_filteredDungeons.Count} of {_allDungeons.Count} dungeons";
    }

    private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Both the search text and the compared fields are lowercased, so matching ignores case;
        // for example, "cave" matches a name such as "Dark Cave". Whitespace-only text shows
        // everything, but text with a leading space is searched with that space kept.
        var searchText = _searchTextBox.Text?.ToLower() ?? string.Empty;
        
        if (string.IsNullOrWhiteSpace(searchText))
        {
            _filteredDungeons = _allDungeons.ToList();
        }
        else
        {
            _filteredDungeons = _allDungeons.Where(d => 
                d.Name.ToLower().Contains(searchText) ||
                d.Creator.ToLower().Contains(searchText)
            ).ToList();
        }
        
        UpdateDungeonList();
    }

    private async void ListSelectionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The range check covers index -1, which occurs when the combo box items are cleared, and
        // any index that no longer exists in _allLists.
        if (_listSelectionComboBox.SelectedIndex >= 0 && _listSelectionComboBox.SelectedIndex < _allLists.Count)
        {
            _selectedList = _allLists[_listSelectionComboBox.SelectedIndex];
            
            // Enable delete list button
            _deleteListButton.IsEnabled = true;
            
            await LoadDungeonsForSelectedListAsync();
        }
        else
        {
            _selectedList = null;
            
            // Disable delete list button
            _deleteListButton.IsEnabled = false;
            
            await LoadDungeonsForSelectedListAsync();
        }
    }

    private void DungeonListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var hasSelection = _dungeonListBox.SelectedItem is LocalDungeonItem;
        
        // Enable/disable buttons based on selection
        _exportSelectedButton.IsEnabled = hasSelection;
        _importSelectedButton.IsEnabled = hasSelection;
        _deleteDungeonButton.IsEnabled = hasSelection;
        
        // Update selected dungeon
        SelectedDungeon = _dungeonListBox.SelectedItem as LocalDungeonItem;
    }

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadListsAsync();
    }
    
    /// <summary>
    /// Imports one JSON file through LocalService and rejects it if its name or its data matches
    /// any existing local dungeon, with the name check taking precedence. Otherwise it saves the
    /// dungeon into the list being shown, or passes a null list name when none is chosen. The
    /// reload afterwards selects the first list again.
    /// </summary>
    private async void ImportFileButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            
            var storageProvider = topLevel.StorageProvider;
            
            // Show file picker
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Local Dungeon",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("JSON Files")
                    {
                        Patterns = new[] { "*.json" }
                    }
                }
            });
            
            if (files.Count > 0)
            {
                var filePath = files[0].Path.LocalPath;
                var dungeon = await LocalService.ImportDungeonFromFileAsync(filePath);
                
                if (dungeon != null)
                {
                    // Check for duplicates
                    var localDungeons = await LocalService.LoadAllDungeonsAsync();
                    var existingByName = localDungeons.Any(d => d.Name.Equals(dungeon.Name, StringComparison.OrdinalIgnoreCase));
                    // The hex strings are joined without a separator and compared ignoring case,
                    // so the same bytes written in upper- or lower-case hex count as a duplicate.
                    var existingByHexData = localDungeons.Any(d => 
                        string.Join("", d.HexBytes).Equals(string.Join("", dungeon.HexBytes), StringComparison.OrdinalIgnoreCase));
                    
                    if (existingByName)
                    {
                        _statusTextBlock.Text = $"Error: A dungeon named '{dungeon.Name}' already exists";
                        return;
                    }
                    else if (existingByHexData)
                    {
                        _statusTextBlock.Text = $"Error: This dungeon data already exists in your collection";
                        return;
                    }
                    
                    // Save the imported dungeon into the list being shown
                    if (await LocalService.SaveDungeonAsync(dungeon, _selectedList?.Name))
                    {
                        _statusTextBlock.Text = $"Successfully imported '{dungeon.Name}'";
                        
                        // Refresh the list to show the new dungeon
                        await LoadListsAsync();
                    }
                    else
                    {
                        _statusTextBlock.Text = "Error saving imported dungeon";
                    }
                }
                else
                {
                    _statusTextBlock.Text = "Error: Invalid dungeon file format";
                }
            }
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Import error: {ex.Message}";
        }
    }
    
    private async void ExportSelectedButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedDungeon = _dungeonListBox.SelectedItem as LocalDungeonItem;
        if (selectedDungeon == null) return;
        
        try
        {
            // A null or empty path from LocalService is treated as failure; exceptions go to the
            // catch below instead.
            var filePath = await LocalService.ExportDungeonAsync(selectedDungeon);
            if (!string.IsNullOrEmpty(filePath))
            {
                _statusTextBlock.Text = $"Exported '{selectedDungeon.Name}' to {filePath}";
            }
            else
            {
                _statusTextBlock.Text = "Export failed";
            }
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Export error: {ex.Message}";
        }
    }

    private void ImportSelectedButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedDungeon = _dungeonListBox.SelectedItem as LocalDungeonItem;
        if (selectedDungeon == null) return;
        
        SelectedDungeon = selectedDungeon;
        // Close with a value completes the caller's ShowDialog with this dungeon as its result.
        this.Close(selectedDungeon);
    }

    /// <summary>
    /// Asks for confirmation, deletes the list by name through LocalService, then reloads every
    /// list, which moves the combo box back to the first one.
    /// </summary>
    private async void DeleteListButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedList == null) return;
        
        // Show confirmation dialog
        bool confirmed = await ShowConfirmationDialog(
            "Delete List",
            $"Are you sure you want to delete the list '{_selectedList.Name}' and all {_selectedList.Dungeons.Count} dungeons in it?");
        
        if (confirmed)
        {
            try
            {
                // Delete the list
                if (await LocalService.DeleteListAsync(_selectedList.Name))
                {
                    // _selectedList still refers to the deleted list here, so its name is
                    // available for the message until LoadListsAsync replaces it.
                    _statusTextBlock.Text = $"Successfully deleted list '{_selectedList.Name}'";
                    
                    // Refresh the list
                    await LoadListsAsync();
                }
                else
                {
                    _statusTextBlock.Text = "Failed to delete list";
                }
            }
            catch (Exception ex)
            {
                _statusTextBlock.Text = $"Error deleting list: {ex.Message}";
            }
        }
    }

    private async void DeleteDungeonButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedDungeon = _dungeonListBox.SelectedItem as LocalDungeonItem;
        // Both a dungeon and a list are needed, because removal is done by list name and dungeon
        // name.
        if (selectedDungeon == null || _selectedList == null) return;
        
        // Show confirmation dialog
        bool confirmed = await ShowConfirmationDialog(
            "Delete Dungeon",
            $"Are you sure you want to delete the dungeon '{selectedDungeon.Name}' from the list '{_selectedList.Name}'?");
        
        if (confirmed)
        {
            try
            {
                // Delete the dungeon from the list
                if (await LocalService.RemoveDungeonFromListAsync(_selectedList.Name, selectedDungeon.Name))
                {
                    _statusTextBlock.Text = $"Successfully deleted dungeon '{selectedDungeon.Name}'";
                    
                    // Refresh the list
                    int listIndex = _listSelectionComboBox.SelectedIndex;
                    // Reloads only this list from storage and puts it back in the same slot, so
                    // the index mapping between _allLists and the combo box holds; the
                    // null-forgiving operator assumes the reload finds the list.
                    _selectedList = await LocalService.LoadListAsync(_selectedList.Name);
                    _allLists[listIndex] = _selectedList!;
                    // Shows the remaining dungeons at once; the combo box rebuild below is what
                    // updates the dungeon count in the list's label.
                    await LoadDungeonsForSelectedListAsync();
                    
                    // Update list entries in combobox; rebuilding it clears the selection, so the
                    // same list is selected again and shows its remaining dungeons
                    UpdateListComboBox();
                    _listSelectionComboBox.SelectedIndex = listIndex;
                }
                else
                {
                    _statusTextBlock.Text = "Failed to delete dungeon";
                }
            }
            catch (Exception ex)
            {
                _statusTextBlock.Text = $"Error deleting dungeon: {ex.Message}";
            }
        }
    }
    
    // Helper method to show a confirmation dialog
    private async Task<bool> ShowConfirmationDialog(string title, string message)
    {
        // Starts false, so the dialog returns true only if the Yes callback ran before ShowDialog
        // finished; No or any other way of closing the dialog gives false.
        bool result = false;
        
        var dialog = new SimpleMessageDialog(title, message);
        dialog.AddButton("Yes", () => { result = true; });
        dialog.AddButton("No", () => { result = false; });
        await dialog.ShowDialog(this);
        
        return result;
    }
}
