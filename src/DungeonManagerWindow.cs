/*
 * Builds the dungeon manager window. It looks up its named controls, binds the observable
 * collections as item sources, wires the event handlers, and switches between the Online and Local
 * panels. The online half loads a category's dungeons, filters them, imports one into the current
 * save bytes, and copies one or all of a category's dungeons into local lists through
 * LocalService. Save-file and headstone selections are pushed to MainWindow unless
 * _updatingFromMainWindow is set, which keeps an update that came from MainWindow from being
 * echoed back. The constructor runs its steps in order because binding and wiring both skip any
 * control that the lookup left null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.Collections.ObjectModel;

namespace DorriLio.AvaloniaGUI
{
    public partial class DungeonManagerWindow : Window
    {
        /// <summary>
        /// Filled by name in InitializeControls. FindControl returns null for a name it cannot
        /// find, so every use of these fields is null-checked.
        /// </summary>
        private Grid? _windowTitleBar;
        private Button? _topCloseButton;
        private TabControl? _dungeonManagerTabControl;
        private Grid? _onlineContent;
        private Grid? _localContent;
        private ComboBox? _saveFileComboBox;
        private ComboBox? _headstoneComboBox;
        private ComboBox? _onlineCategoryComboBox;
        private TextBox? _onlineSearchTextBox;
        private ListBox? _onlineDungeonListBox;
        private Button? _onlineImportToGameButton;
        private Button? _onlineSaveToLocalButton;
        private Button? _saveAllOnlineDungeonsButton;
        private Button? _nexusModsLink;
        private ComboBox? _localListSelectionComboBox;
        private Button? _localDeleteListButton;
        private Button? _localDeleteSelectedButton;
        private TextBox? _localSearchTextBox;
        private ListBox? _localDungeonListBox;
        private Button? _localImportFileButton;
        private Button? _localExportButton;
        private Button? _localUseInGameButton;
        private Button? _localEditButton;

        /// <summary>
        /// These collections act as ItemsSource for the list boxes and combo boxes. Adding to or
        /// clearing them updates the controls directly, without resetting the source.
        /// </summary>
        public ObservableCollection<DungeonCategory> OnlineCategories { get; } = new ObservableCollection<DungeonCategory>();
        public ObservableCollection<DungeonInfo> OnlineDungeons { get; } = new ObservableCollection<DungeonInfo>();
        public ObservableCollection<LocalDungeonList> LocalLists { get; } = new ObservableCollection<LocalDungeonList>();
        public ObservableCollection<LocalDungeonItem> LocalDungeons { get; } = new ObservableCollection<LocalDungeonItem>();
        public ObservableCollection<DiscoveredSaveFile> DiscoveredSaveFiles { get; } = new ObservableCollection<DiscoveredSaveFile>();

        private List<DungeonCategory>? _availableDungeons;
        /// <summary>
        /// -1 means no inventory offset is known yet. Both import paths refuse to run while it
        /// holds this value.
        /// </summary>
        private int _inventoryOffset = -1;
        private int _pendingHeadstoneIndex = -1;
        /// <summary>
        /// Null when the window is built with the parameterless constructor. Syncing to MainWindow
        /// and the in-memory save update are then skipped.
        /// </summary>
        private MainWindow? _mainWindow;
        /// <summary>
        /// The loaded save's raw bytes. A successful import works on this array, and the same array
        /// is handed to MainWindow afterwards.
        /// </summary>
        private byte[]? _saveFileBytes;
        private OnlineDungeonImporter? _onlineImporter;
        /// <summary>
        /// While true, the selection handlers do not call back into MainWindow, which prevents a
        /// sync loop between the two windows.
        /// </summary>
        private bool _updatingFromMainWindow = false;

        /// <summary>
        /// The order matters: controls must be found before bindings and events are attached, and
        /// SetActiveTab needs both panels to be resolved.
        /// </summary>
        public DungeonManagerWindow()
        {
            InitializeComponent();
            
            InitializeControls();
            
            InitializeEvents();
            
            InitializeWindowMoving();
            
            SetActiveTab("Online");
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so any selection event raised during
        /// setup sees a null _mainWindow and does not sync.
        /// </summary>
        public DungeonManagerWindow(MainWindow mainWindow) : this()
        {
            _mainWindow = mainWindow;
            _onlineImporter = new OnlineDungeonImporter();
        }

        /// <summary>
        /// Resolves each named control, then binds the collections to the controls that were found.
        /// </summary>
        private void InitializeControls()
        {
            _windowTitleBar = this.FindControl<Grid>("WindowTitleBar");
            _topCloseButton = this.FindControl<Button>("TopCloseButton");
            _dungeonManagerTabControl = this.FindControl<TabControl>("DungeonManagerTabControl");
            _onlineContent = this.FindControl<Grid>("OnlineContent");
            _localContent = this.FindControl<Grid>("LocalContent");
            
            // Selection Controls
            _saveFileComboBox = this.FindControl<ComboBox>("SaveFileComboBox");
            _headstoneComboBox = this.FindControl<ComboBox>("HeadstoneComboBox");

            // Online Import Controls
            _onlineCategoryComboBox = this.FindControl<ComboBox>("OnlineCategoryComboBox");
            _onlineSearchTextBox = this.FindControl<TextBox>("OnlineSearchTextBox");
            _onlineDungeonListBox = this.FindControl<ListBox>("OnlineDungeonListBox");
            _onlineImportToGameButton = this.FindControl<Button>("OnlineImportToGameButton");
            _onlineSaveToLocalButton = this.FindControl<Button>("OnlineSaveToLocalButton");
            _saveAllOnlineDungeonsButton = this.FindControl<Button>("SaveAllOnlineDungeonsButton");
            _nexusModsLink = this.FindControl<Button>("NexusModsLink");

            // Local Collection Controls
            _localListSelectionComboBox = this.FindControl<ComboBox>("LocalListSelectionComboBox");
            _localDeleteListButton = this.FindControl<Button>("LocalDeleteListButton");
            _localDeleteSelectedButton = this.FindControl<Button>("LocalDeleteSelectedButton");
            _localSearchTextBox = this.FindControl<TextBox>("LocalSearchTextBox");
            _localDungeonListBox = this.FindControl<ListBox>("LocalDungeonListBox");
            _localImportFileButton = this.FindControl<Button>("LocalImportFileButton");
            _localExportButton = this.FindControl<Button>("LocalExportButton");
            _localUseInGameButton = this.FindControl<Button>("LocalUseInGameButton");
            _localEditButton = this.FindControl<Button>("LocalEditButton");
            
            // Initialize data bindings
            if (_onlineDungeonListBox != null)
                _onlineDungeonListBox.ItemsSource = OnlineDungeons;
            if (_localDungeonListBox != null)
                _localDungeonListBox.ItemsSource = LocalDungeons;
            if (_onlineCategoryComboBox != null)
                _onlineCategoryComboBox.ItemsSource = OnlineCategories;
            if (_localListSelectionComboBox != null)
                _localListSelectionComboBox.ItemsSource = LocalLists;
            if (_saveFileComboBox != null)
                _saveFileComboBox.ItemsSource = DiscoveredSaveFiles;
        }

        /// <summary>
        /// Attaches each handler only when its control was found. SaveAllOnlineDungeonsButton_Click
        /// relies on this for its null-forgiving access to the button.
        /// </summary>
        private void InitializeEvents()
        {
            if (_dungeonManagerTabControl != null)
                _dungeonManagerTabControl.SelectionChanged += DungeonManagerTabControl_SelectionChanged;
            
            // Selection Controls
            if (_saveFileComboBox != null)
                _saveFileComboBox.SelectionChanged += SaveFileComboBox_SelectionChanged;
            if (_headstoneComboBox != null)
                _headstoneComboBox.SelectionChanged += HeadstoneComboBox_SelectionChanged;
            
            // Online Import Events
            if (_onlineCategoryComboBox != null)
                _onlineCategoryComboBox.SelectionChanged += OnlineCategoryComboBox_SelectionChanged;
            if (_onlineSearchTextBox != null)
                _onlineSearchTextBox.TextChanged += OnlineSearchTextBox_TextChanged;
            if (_onlineDungeonListBox != null)
                _onlineDungeonListBox.SelectionChanged += OnlineDungeonListBox_SelectionChanged;
            if (_onlineImportToGameButton != null)
                _onlineImportToGameButton.Click += OnlineImportToGameButton_Click;
            if (_onlineSaveToLocalButton != null)
                _onlineSaveToLocalButton.Click += OnlineSaveToLocalButton_Click;
            if (_saveAllOnlineDungeonsButton != null)
                _saveAllOnlineDungeonsButton.Click += SaveAllOnlineDungeonsButton_Click;
            if (_nexusModsLink != null)
                _nexusModsLink.Click += NexusModsLink_Click;
            

            
            // Local Collection Events
            if (_localListSelectionComboBox != null)
                _localListSelectionComboBox.SelectionChanged += LocalListSelectionComboBox_SelectionChanged;
            if (_localDeleteListButton != null)
                _localDeleteListButton.Click += LocalDeleteListButton_Click;
            if (_localDeleteSelectedButton != null)
                _localDeleteSelectedButton.Click += LocalDeleteSelectedButton_Click;
            if (_localSearchTextBox != null)
                _localSearchTextBox.TextChanged += LocalSearchTextBox_TextChanged;
            if (_localDungeonListBox != null)
                _localDungeonListBox.SelectionChanged += LocalDungeonListBox_SelectionChanged;
            if (_localImportFileButton != null)
                _localImportFileButton.Click += LocalImportFileButton_Click;
            if (_localExportButton != null)
                _localExportButton.Click += LocalExportButton_Click;
            if (_localUseInGameButton != null)
                _localUseInGameButton.Click += LocalUseInGameButton_Click;
            if (_localEditButton != null)
                _localEditButton.Click += LocalEditButton_Click;
        }

        private void InitializeWindowMoving()
        {
            if (_windowTitleBar != null)
                _windowTitleBar.PointerPressed += WindowTitleBar_PointerPressed;
        }

        /// <summary>
        /// Only a left-button press on the title-bar grid starts a move. BeginMoveDrag hands the
        /// drag over to the platform's window move.
        /// </summary>
        private void WindowTitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void TopCloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tab index 0 maps to the Online panel and index 1 to the Local panel. Any other index
        /// leaves both panels as they are.
        /// </summary>
        private void DungeonManagerTabControl_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // Switch to the selected tab content
            if (_dungeonManagerTabControl?.SelectedIndex == 0)
            {
                SetActiveTab("Online");
            }
            else if (_dungeonManagerTabControl?.SelectedIndex == 1)
            {
                SetActiveTab("Local");
            }
        }

        /// <summary>
        /// Any name other than "Online" shows the Local panel. If either panel is missing, the
        /// method returns early and neither panel is toggled.
        /// </summary>
        private void SetActiveTab(string tabName)
        {
            if (_onlineContent == null || _localContent == null)
                return;

            if (tabName == "Online")
            {
                _onlineContent.IsVisible = true;
                _localContent.IsVisible = false;
            }
            else
            {
                _onlineContent.IsVisible = false;
                _localContent.IsVisible = true;
            }
        }

        /// <summary>
        /// HandleSaveFileSelection is awaited first, so MainWindow is told about the choice only
        /// after this window has handled it.
        /// </summary>
        private async void SaveFileComboBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            await HandleSaveFileSelection();
            
            // Update MainWindow if this is not an external update
            if (!_updatingFromMainWindow && _mainWindow != null)
            {
                var selectedSaveFile = _saveFileComboBox?.SelectedItem as DiscoveredSaveFile;
                if (selectedSaveFile != null)
                {
                    _mainWindow.SynchronizeSaveFileSelection(selectedSaveFile);
                }
            }
        }

        /// <summary>
        /// Forwards the zero-based headstone index unchanged, unless the change came from
        /// MainWindow itself.
        /// </summary>
        private void HeadstoneComboBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // Update MainWindow if this is not an external update
            if (!_updatingFromMainWindow && _mainWindow != null)
            {
                var selectedIndex = GetSelectedHeadstoneZeroBasedIndex();
                _mainWindow.SynchronizeHeadstoneSelection(selectedIndex);
            }
        }

        #region Online Import Methods

        /// <summary>
        /// A null or non-category selection, such as a cleared combo box, is ignored.
        /// </summary>
        private async void OnlineCategoryComboBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            var selectedCategory = _onlineCategoryComboBox?.SelectedItem as DungeonCategory;
            if (selectedCategory != null)
            {
                await LoadOnlineDungeonsForCategory(selectedCategory);
            }
        }

            /// <summary>
            /// Re-filters on every keystroke.
            /// </summary>
            private void OnlineSearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        FilterOnlineDungeons();
    }

    private void OnlineDungeonListBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        UpdateOnlineSaveButtonState();
    }

    /// <summary>
    /// Both online buttons follow the same selection state. The import button is updated only
    /// inside the check for the save button, so it is left alone if the save button was not found.
    /// Tooltips use Glyph as the dungeon's display name.
    /// </summary>
    private void UpdateOnlineSaveButtonState()
    {
        if (_onlineSaveToLocalButton != null)
        {
            var selectedDungeon = _onlineDungeonListBox?.SelectedItem as DungeonInfo;
            if (selectedDungeon != null)
            {
                _onlineSaveToLocalButton.IsEnabled = true;
                Avalonia.Controls.ToolTip.SetTip(_onlineSaveToLocalButton, $"Save '{selectedDungeon.Glyph}' to local collection");
                
                if (_onlineImportToGameButton != null)
                {
                    _onlineImportToGameButton.IsEnabled = true;
                    Avalonia.Controls.ToolTip.SetTip(_onlineImportToGameButton, $"Import '{selectedDungeon.Glyph}' to game");
                }
            }
            else
            {
                // Disable button when no dungeon is selected
                _onlineSaveToLocalButton.IsEnabled = false;
                Avalonia.Controls.ToolTip.SetTip(_onlineSaveToLocalButton, "Select a dungeon first");
                
                if (_onlineImportToGameButton != null)
                {
                    _onlineImportToGameButton.IsEnabled = false;
                    Avalonia.Controls.ToolTip.SetTip(_onlineImportToGameButton, "Select a dungeon first");
                }
            }
        }
    }

    /// <summary>
    /// Uses the same save, offset and slot checks as the local path, then passes the DungeonInfo
    /// straight to ImportDungeon.
    /// </summary>
    private void OnlineImportToGameButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedDungeon = _onlineDungeonListBox?.SelectedItem as DungeonInfo;
        if (selectedDungeon != null)
        {
            if (_saveFileBytes == null || _inventoryOffset == -1)
            {
                ShowErrorMessage("Please select a save file first.");
                return;
            }

            // Get selected headstone slot
            int headstoneSlot = GetSelectedHeadstoneZeroBasedIndex() + 1; // Convert to 1-indexed
            // For example, with no headstone chosen the derived slot falls outside 1–6 and the
            // import is refused before touching the bytes.
            if (headstoneSlot < 1 || headstoneSlot > 6)
            {
                ShowErrorMessage("Please select a valid headstone slot.");
                return;
            }

            try
            {
                bool success = OnlineDungeonImporter.ImportDungeon(_saveFileBytes, _inventoryOffset, headstoneSlot, selectedDungeon);
                if (success)
                {
                    // Update the save file in memory first
                    if (_mainWindow != null)
                    {
                        _mainWindow.UpdateSaveFileInMemory(_saveFileBytes);
                    }
                    
                    ShowSuccessMessage($"Dungeon '{selectedDungeon.Glyph}' imported to headstone slot {headstoneSlot}.\nRemember to Save Changes in the main window!");
                }
                else
                {
                    ShowErrorMessage("Failed to import dungeon.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage($"Error importing dungeon: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Stores a single dungeon in the list named "Local Dungeons", using Glyph as the name, Desc as
    /// the description, "Online" as the creator and the current time as the date. This is a
    /// different list from the one Save All writes to.
    /// </summary>
    private async void OnlineSaveToLocalButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedDungeon = _onlineDungeonListBox?.SelectedItem as DungeonInfo;
        if (selectedDungeon != null)
        {
            try
            {
                // Save the dungeon to the "Local Dungeons" list
                var localDungeon = new LocalDungeonItem
                {
                    Name = selectedDungeon.Glyph,
                    Description = selectedDungeon.Desc,
                    Creator = "Online",
                    CreatedDate = DateTime.Now,
                    HexBytes = selectedDungeon.Bytes
                };

                var success = await LocalService.SaveDungeonAsync(localDungeon, "Local Dungeons");
                if (success)
                {
                    // Refresh the list
                    await RefreshLocalLists();
                    
                    // Show success message
                    ShowSuccessMessage($"Dungeon '{selectedDungeon.Glyph}' saved to local collection!");
                }
                else
                {
                    ShowErrorMessage("Failed to save dungeon to local collection.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage($"Error saving dungeon: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copies every dungeon of the selected category into the "Community Dungeons" list, one
    /// SaveDungeonAsync call each, and reports counts of added and skipped entries.
    /// </summary>
    private async void SaveAllOnlineDungeonsButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Disable button during operation
            _saveAllOnlineDungeonsButton!.IsEnabled = false;
            // The finally block restores the button's state and text on every exit, including the
            // early returns below.
            _saveAllOnlineDungeonsButton.Content = "Saving...";

            // Get the selected category
            var selectedCategory = _onlineCategoryComboBox?.SelectedItem as DungeonCategory;
            if (selectedCategory == null)
            {
                ShowErrorMessage("Please select a category first.");
                return;
            }

            // Save all dungeons from the selected category to the online list
            var dungeonsToProcess = selectedCategory.Dungeons.ToList();
            

            
            // The category's Dungeons are copied with ToList before the loop, so the count shown
            // in the progress text stays fixed for the whole run.
            if (dungeonsToProcess.Count == 0)
            {
                ShowErrorMessage("No dungeons to save. Please select a category first.");
                return;
            }

            int addedCount = 0;
            int skippedCount = 0;
            var skippedDetails = new List<string>();

            // Load existing dungeons list once for efficient duplicate checking
            var onlineListName = "Community Dungeons";
            // The existing list is loaded once. A null result, meaning no such list, is treated as
            // empty, so nothing is skipped as a duplicate.
            var existingList = await LocalService.LoadListAsync(onlineListName);
            var existingDungeons = existingList?.Dungeons ?? new List<LocalDungeonItem>();

            foreach (var dungeon in dungeonsToProcess)
            {
                var localDungeon = new LocalDungeonItem
                {
                    Name = dungeon.Glyph,
                    Description = dungeon.Desc,
                    Creator = "Online",
                    CreatedDate = DateTime.Now,
                    HexBytes = dungeon.Bytes
                };

                // Check for duplicates using the loaded list
                var existingDungeon = existingDungeons.FirstOrDefault(d => d.Name == dungeon.Glyph);
                // The duplicate test is an exact, case-sensitive name match against the list as it
                // was loaded before the loop.
                if (existingDungeon != null)
                {
                    skippedCount++;
                    skippedDetails.Add($"'{dungeon.Glyph}' - Already exists");
                    continue;
                }



                // Save the dungeon
                try
                {
                    var success = await LocalService.SaveDungeonAsync(localDungeon, onlineListName);
                    if (success)
                    {
                        addedCount++;
                    }
                    else
                    {
                        skippedCount++;
                        skippedDetails.Add($"'{dungeon.Glyph}' - Save failed");
                    }
                    
                    // Update UI to show progress
                    var progress = addedCount + skippedCount;
                    // Progress counts duplicates skipped earlier as well. For example, with 10
                    // dungeons where the first 3 already exist, the first save shows "Saving...
                    // (4/10)".
                    _saveAllOnlineDungeonsButton.Content = $"Saving... ({progress}/{dungeonsToProcess.Count})";
                    
                    // Add small delay to ensure file operations complete
                    await Task.Delay(100);
                }
                catch (Exception ex)
                {
                    // A failure on one dungeon is recorded and the loop continues with the next,
                    // so one bad entry does not stop the batch.
                    skippedCount++;
                    skippedDetails.Add($"'{dungeon.Glyph}' - Error: {ex.Message}");
                }
            }

            // Refresh the list after batch operations
            if (addedCount > 0)
            {
                // The refresh happens only when something was added, which avoids rebuilding the
                // lists when every entry was skipped.
                await RefreshLocalLists();
            }

            if (skippedCount > 0)
            {
                // Any skip, including an entry that already existed, opens the detailed popup
                // instead of the plain success message.
                await ShowSkippedDungeonsPopup(skippedDetails, addedCount, skippedCount, dungeonsToProcess.Count);
            }
            else
            {
                ShowSuccessMessage($"Successfully saved {addedCount} dungeons to your local collection!");
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Error saving dungeons: {ex.Message}");
        }
        finally
        {
            // Re-enable button and reset text
            _saveAllOnlineDungeonsButton!.IsEnabled = true;
            _saveAllOnlineDungeonsButton.Content = "Save List";
        }
    }

    /// <summary>
    /// Returns the stored "Community Dungeons" list, or creates an empty one and saves it. The new
    /// in-memory list is returned whether or not SaveListAsync succeeds.
    /// </summary>
    private async Task<LocalDungeonList?> GetOrCreateOnlineImportsList()
    {
        var onlineImportsListName = "Community Dungeons";
        var existingList = await LocalService.LoadListAsync(onlineImportsListName);
        
        if (existingList != null)
        {
            return existingList;
        }
        else
        {
            // Create new online list
            var newList = new LocalDungeonList
            {
                Name = onlineImportsListName,
                Dungeons = new List<LocalDungeonItem>()
            };
            
            // Save the new list to disk
            await LocalService.SaveListAsync(newList);
            return newList;
        }
    }

    #endregion

    #region Local Collection Methods

    /// <summary>
    /// Replaces LocalDungeons with the chosen list's entries, then FilterLocalDungeons applies the
    /// current search text. A null selection leaves the shown dungeons unchanged.
    /// </summary>
    private void LocalListSelectionComboBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        var selectedList = _localListSelectionComboBox?.SelectedItem as LocalDungeonList;
        if (selectedList != null)
        {
            LocalDungeons.Clear();
            foreach (var dungeon in selectedList.Dungeons)
            {
                LocalDungeons.Add(dungeon);
            }
            FilterLocalDungeons();
        }
    }

    #endregion
}
}
