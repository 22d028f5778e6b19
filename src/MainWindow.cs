/*
 * Code-behind for the editor window: the constructor finds the named XAML controls, binds the
 * option collections to their combo boxes and attaches the event handlers. Required controls throw
 * at construction if they are missing, while optional ones are looked up without a throw and left
 * null. A loaded save is kept as a byte array plus an inventory offset, and rite, status and hex
 * edits act on that data. The _isDataModified flag records unsaved edits, and the Closing handler
 * checks it to intercept closing the window. The order of setup matters: option lists are filled
 * before default indices are set, and selection handlers are attached only after those defaults.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DorriLio.AvaloniaGUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor through ConfigurationManager and kept for the window's
        /// lifetime.
        /// </summary>
        private AppSettings _appSettings;

        private TextBox _shadPS4FolderPathTextBox;
        private ComboBox _discoveredSaveFilesComboBox;
        private Button _selectShadPS4FolderButton;
        private Button _setDefaultShadPS4PathButton;
        private TextBlock _statusTextBlock;

        /// <summary>
        /// Declared nullable, but the constructor throws if either control is missing, so both are
        /// non-null once construction finishes.
        /// </summary>
        private Button? _switchModeButton;
        private TextBlock? _pathModeLabel;

        private ComboBox _headstoneSelectionComboBox;
        private TextBox _rawHexDumpTextBox;
        /// <summary>
        /// Looked up without a throw, so it stays null when the XAML has no such control; every use
        /// must null-check it.
        /// </summary>
        private TextBox? _advancedHexDumpTextBox;
        /// <summary>
        /// Both of these are set in InitializeControls and stay null when the matching control is missing.
        /// </summary>
        private TextBox? _sharedHexPasteTextBox;
        private Button? _sharedApplyHexButton;
        private Button _saveChangesButton;

        private ComboBox _riteSlot1ComboBox;
        private ComboBox _riteSlot2ComboBox;
        private ComboBox _riteSlot3ComboBox;
        private ComboBox _riteSlot4ComboBox;
        private Button _applyRitesButton;

        private ComboBox _fourthLayerStatusComboBox;
        private ComboBox _poisonStatusComboBox;
        private Button _applyStatusButton;

        private TextBlock _dungeonTypeHexInfoTextBlock;
        private TextBlock _joinReqsHexInfoTextBlock;

        /// <summary>
        /// Null until a save file is read; the inventory offset starts at -1 before any save has
        /// been read.
        /// </summary>
        private byte[]? _saveFileBytes;
        private int _inventoryOffset = -1;
        /// <summary>
        /// Read by MainWindow_Closing to decide whether to cancel the close and ask the user first.
        /// </summary>
        private bool _isDataModified;

        /// <summary>
        /// Get-only and assigned in the constructor; XAML reaches it through DataContext = this.
        /// </summary>
        public ICommand SettingsCommand { get; }
        private Button? _settingsButton;
        private Button? _revertChangesButton;

        /// <summary>
        /// These are observable collections, so combo boxes that use them as ItemsSource update
        /// when items are added or removed.
        /// </summary>
        public ObservableCollection<DiscoveredSaveFile> DiscoveredSaveFiles { get; } = new ObservableCollection<DiscoveredSaveFile>();
        public ObservableCollection<HeadstonePropertyViewModel> HeadstonePropertyEditors { get; } = new ObservableCollection<HeadstonePropertyViewModel>();
        public ObservableCollection<EnhancementItem> RiteOptions { get; } = new ObservableCollection<EnhancementItem>();
        public ObservableCollection<EnhancementItem> FourthLayerOptions { get; } = new ObservableCollection<EnhancementItem>();
        public ObservableCollection<EnhancementItem> PoisonOptions { get; } = new ObservableCollection<EnhancementItem>();

        private Button? _emptyHeadstoneButton;
        /// <summary>
        /// Starts empty rather than null, so code that reads it can iterate without a null check.
        /// </summary>
        private List<DungeonCategory> _availableDungeons = new List<DungeonCategory>();
        private Button? _saveLocalDungeonButton;
        private Button? _browseLocalDungeonsButton;

        public MainWindow()
        {
            // Must run first, because FindControl can only resolve named controls after the XAML
            // has been loaded.
            InitializeComponent();

            InitializeTombProspectorsLink();

            _appSettings = ConfigurationManager.LoadSettings();

            SettingsCommand = new RelayCommand(_ => OpenSettingsWindow());

            // XAML bindings resolve against the window itself, which exposes SettingsCommand and
            // the collections.
            this.DataContext = this;

            // FindControl returns null for a name that is absent; the ?? throw makes construction
            // fail at once instead of failing later on a null field.
            _shadPS4FolderPathTextBox = this.FindControl<TextBox>("ShadPS4FolderPathTextBox") ?? throw new NullReferenceException("ShadPS4FolderPathTextBox not found");
            _discoveredSaveFilesComboBox = this.FindControl<ComboBox>("DiscoveredSaveFilesComboBox") ?? throw new NullReferenceException("DiscoveredSaveFilesComboBox not found");
            _selectShadPS4FolderButton = this.FindControl<Button>("SelectShadPS4FolderButton") ?? throw new NullReferenceException("SelectShadPS4FolderButton not found");
            _setDefaultShadPS4PathButton = this.FindControl<Button>("SetDefaultShadPS4PathButton") ?? throw new NullReferenceException("SetDefaultShadPS4PathButton not found");
            _statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock") ?? throw new NullReferenceException("StatusTextBlock not found");

            _switchModeButton = this.FindControl<Button>("SwitchModeButton") ?? throw new NullReferenceException("SwitchModeButton not found");
            _pathModeLabel = this.FindControl<TextBlock>("PathModeLabel") ?? throw new NullReferenceException("PathModeLabel not found");

            _headstoneSelectionComboBox = this.FindControl<ComboBox>("HeadstoneSelectionComboBox") ?? throw new NullReferenceException("HeadstoneSelectionComboBox not found");
            _rawHexDumpTextBox = this.FindControl<TextBox>("RawHexDumpTextBox") ?? throw new NullReferenceException("RawHexDumpTextBox not found");
            _saveChangesButton = this.FindControl<Button>("SaveChangesButton") ?? throw new NullReferenceException("SaveChangesButton not found");

            // Unlike the lookups around it, this one has no throw, so a layout without this text
            // box still constructs.
            _advancedHexDumpTextBox = this.FindControl<TextBox>("AdvancedHexDumpTextBox");

            _riteSlot1ComboBox = this.FindControl<ComboBox>("RiteSlot1ComboBox") ?? throw new NullReferenceException("RiteSlot1ComboBox not found");
            _riteSlot2ComboBox = this.FindControl<ComboBox>("RiteSlot2ComboBox") ?? throw new NullReferenceException("RiteSlot2ComboBox not found");
            _riteSlot3ComboBox = this.FindControl<ComboBox>("RiteSlot3ComboBox") ?? throw new NullReferenceException("RiteSlot3ComboBox not found");
            _riteSlot4ComboBox = this.FindControl<ComboBox>("RiteSlot4ComboBox") ?? throw new NullReferenceException("RiteSlot4ComboBox not found");
            _applyRitesButton = this.FindControl<Button>("ApplyRitesButton") ?? throw new NullReferenceException("ApplyRitesButton not found");

            _fourthLayerStatusComboBox = this.FindControl<ComboBox>("FourthLayerStatusComboBox") ?? throw new NullReferenceException("FourthLayerStatusComboBox not found");
            _poisonStatusComboBox = this.FindControl<ComboBox>("PoisonStatusComboBox") ?? throw new NullReferenceException("PoisonStatusComboBox not found");
            _applyStatusButton = this.FindControl<Button>("ApplyStatusButton") ?? throw new NullReferenceException("ApplyStatusButton not found");

            _dungeonTypeHexInfoTextBlock = this.FindControl<TextBlock>("DungeonTypeHexInfoTextBlock") ?? throw new NullReferenceException("DungeonTypeHexInfoTextBlock not found");
            _joinReqsHexInfoTextBlock = this.FindControl<TextBlock>("JoinReqsHexInfoTextBlock") ?? throw new NullReferenceException("JoinReqsHexInfoTextBlock not found");

            // Headstone selection and Save start disabled because no save file is loaded yet.
            _headstoneSelectionComboBox.SelectionChanged += HeadstoneSelectionComboBox_SelectionChanged;
            _headstoneSelectionComboBox.IsEnabled = false;
            _discoveredSaveFilesComboBox.ItemsSource = DiscoveredSaveFiles;
            _discoveredSaveFilesComboBox.SelectionChanged += DiscoveredSaveFilesComboBox_SelectionChanged;
            _saveChangesButton.IsEnabled = false;

            // Must run before the SelectedIndex = 0 lines below, since index 0 selects nothing in
            // an empty list.
            PopulateEnhancementOptions();

            // The four rite slots share one RiteOptions collection, so every slot offers the same
            // entries in the same order.
            _riteSlot1ComboBox.ItemsSource = RiteOptions;
            _riteSlot2ComboBox.ItemsSource = RiteOptions;
            _riteSlot3ComboBox.ItemsSource = RiteOptions;
            _riteSlot4ComboBox.ItemsSource = RiteOptions;

            _fourthLayerStatusComboBox.ItemsSource = FourthLayerOptions;
            _poisonStatusComboBox.ItemsSource = PoisonOptions;

            // Index 0 is "None", "Closed" and "Off" respectively, because that is the insertion
            // order in PopulateEnhancementOptions.
            _riteSlot1ComboBox.SelectedIndex = 0;
            _riteSlot2ComboBox.SelectedIndex = 0;
            _riteSlot3ComboBox.SelectedIndex = 0;
            _riteSlot4ComboBox.SelectedIndex = 0;
            _fourthLayerStatusComboBox.SelectedIndex = 0;
            _poisonStatusComboBox.SelectedIndex = 0;

            // Apply buttons start disabled; nothing has been selected for editing yet.
            _applyRitesButton.IsEnabled = false;
            _applyStatusButton.IsEnabled = false;

            // Handlers are attached after the default indices are set, so setting those defaults
            // does not raise EnhancementComboBox_SelectionChanged.
            _riteSlot1ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot2ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot3ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot4ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _fourthLayerStatusComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _poisonStatusComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;

            // The async path setup runs in the Loaded handler rather than here, because a
            // constructor cannot await.
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            InitializeControls();
            InitializeWindowMoving();
        }

        /// <summary>
        /// Attaches click handlers by looking controls up by name again; each button that is not
        /// found is skipped rather than throwing.
        /// </summary>
        private void InitializeControls()
        {
            _settingsButton = this.FindControl<Button>("SettingsButton") ?? throw new NullReferenceException("SettingsButton not found");
            _settingsButton.Click += (s, e) => OpenSettingsWindow();

            // These buttons are already held in fields, but they are fetched again here with null
            // checks before their Click handlers are attached.
            var selectFolderButton = this.FindControl<Button>("SelectShadPS4FolderButton");
            if (selectFolderButton != null) selectFolderButton.Click += SelectShadPS4FolderButton_Click;

            var setDefaultButton = this.FindControl<Button>("SetDefaultShadPS4PathButton");
            if (setDefaultButton != null) setDefaultButton.Click += SetDefaultShadPS4PathButton_Click;

            var switchModeButton = this.FindControl<Button>("SwitchModeButton");
            if (switchModeButton != null) switchModeButton.Click += SwitchModeButton_Click;

            var copyHeadstoneButton = this.FindControl<Button>("CopyHeadstoneBytesButton");
            if (copyHeadstoneButton != null)
            {
                copyHeadstoneButton.Click += CopyHeadstoneBytesButton_Click;
            }

            var applyRitesButton = this.FindControl<Button>("ApplyRitesButton");
            if (applyRitesButton != null) applyRitesButton.Click += ApplyRitesButton_Click;

            var applyStatusButton = this.FindControl<Button>("ApplyStatusButton");
            if (applyStatusButton != null) applyStatusButton.Click += ApplyStatusButton_Click;

            _sharedHexPasteTextBox = this.FindControl<TextBox>("SharedHexPasteTextBox");
            _sharedApplyHexButton = this.FindControl<Button>("SharedApplyHexButton");
            if (_sharedApplyHexButton != null)
            {
                // Removing before adding leaves exactly one subscription even if this runs more
                // than once, and removing a handler that was never added does nothing.
                _sharedApplyHexButton.Click -= ApplySharedHexButton_Click;
                _sharedApplyHexButton.Click += ApplySharedHexButton_Click;
            }

            var saveChangesButton = this.FindControl<Button>("SaveChangesButton");
            if (saveChangesButton != null) saveChangesButton.Click += SaveChangesButton_Click;

            _revertChangesButton = this.FindControl<Button>("RevertChangesButton");
            if (_revertChangesButton != null)
            {
                _revertChangesButton.Click += RevertChangesButton_Click;
                // Revert starts disabled because nothing has been changed yet.
                _revertChangesButton.IsEnabled = false;
            }

            _emptyHeadstoneButton = this.FindControl<Button>("EmptyHeadstoneButton");
            if (_emptyHeadstoneButton != null) _emptyHeadstoneButton.Click += EmptyHeadstoneButton_Click;

            _saveLocalDungeonButton = this.FindControl<Button>("SaveLocalDungeonButton");
            if (_saveLocalDungeonButton != null) _saveLocalDungeonButton.Click += SaveLocalDungeonButton_Click;

            _browseLocalDungeonsButton = this.FindControl<Button>("BrowseLocalDungeonsButton");
            if (_browseLocalDungeonsButton != null) _browseLocalDungeonsButton.Click += BrowseLocalDungeonsButton_Click;
        }

        /// <summary>
        /// Pairs each display name with a preset from AvaloniaHeadstoneReader; the insertion order
        /// sets the index that every combo box default relies on.
        /// </summary>
        private void PopulateEnhancementOptions()
        {
            RiteOptions.Add(new EnhancementItem("None", AvaloniaHeadstoneReader.NO_RITE_PRESET));
            RiteOptions.Add(new EnhancementItem("Fetid", AvaloniaHeadstoneReader.FETID_PRESET));
            RiteOptions.Add(new EnhancementItem("Rotted", AvaloniaHeadstoneReader.ROTTED_PRESET));
            RiteOptions.Add(new EnhancementItem("Cursed", AvaloniaHeadstoneReader.CURSED_PRESET));
            RiteOptions.Add(new EnhancementItem("Sinister", AvaloniaHeadstoneReader.SINISTER_PRESET));

            FourthLayerOptions.Add(new EnhancementItem("Closed", AvaloniaHeadstoneReader.FOURTH_LAYER_OFF_PRESET));
            FourthLayerOptions.Add(new EnhancementItem("Open", AvaloniaHeadstoneReader.FOURTH_LAYER_ON_PRESET));

            // Poison entries carry a null preset, so code reading a selected item's preset has to
            // allow for null.
            PoisonOptions.Add(new EnhancementItem("Off", null));
            PoisonOptions.Add(new EnhancementItem("On", null));
        }

        /// <summary>
        /// Written as async void because it is an event handler; path discovery is awaited before
        /// the selection check.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            await InitializeShadPS4PathAsync();

            // If path setup selected no save file, the headstone UI is still set up for the empty
            // case by passing null.
            if (_discoveredSaveFilesComboBox.SelectedItem == null)
            {
                UpdateHeadstoneSelectionForSaveFile(null);
            }
        }

        private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
        {
            if (_isDataModified)
            {
                // Set before the first await, because the handler returns to the caller at that
                // await and Avalonia would otherwise go on and close the window.
                e.Cancel = true;

                var dialog = new SimpleMessageDialog("Unsaved Changes",
                    "You have unsaved changes. Are you sure you want to close without saving?");

                // Clears the flag before calling Close, so the Closing event raised again passes
                // straight through this handler instead of reopening the dialog.
                dialog.AddButton("Save and Close", async () =>
                {
                    await SaveChangesInternalAsync();
                    _isDataModified = false;
                    Close();
                });

                // Discards the edits by clearing the flag only; the in-memory bytes are left as
                // they are, since the window is closing.
                dialog.AddButton("Close Without Saving", () =>
                {
                    _isDataModified = false;
                    Close();
                });

                // Does nothing: the close was already cancelled above, so the window stays open
                // with the edits intact.
                dialog.AddButton("Cancel", () =>
                {
                });

                // Shown modally, owned by this window, so the main window cannot be used until the
                // user picks a button.
                await dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Writes a message to the status line under the window.
        /// </summary>
        private void UpdateStatus(string message)
        {
            _statusTextBlock.Text = $"Status: {message}";
        }

        /// <summary>
        /// Closing goes through MainWindow_Closing, which asks first when there are unsaved edits.
        /// </summary>
        private void TopCloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void InitializeWindowMoving()
        {
            var titleBar = this.FindControl<Grid>("WindowTitleBar");
            if (titleBar != null) titleBar.PointerPressed += WindowTitleBar_PointerPressed;
        }

        /// <summary>
        /// The window has no system chrome, so a left-button drag on the title bar moves it.
        /// </summary>
        private void WindowTitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void InitializeTombProspectorsLink()
        {
            var link = this.FindControl<Button>("ChaliceDungeonExplorationLink");
            if (link != null) link.Click += OpenTombProspectorsLink;
        }

        /// <summary>
        /// Opens the glyph documentation in the default browser; a launch failure is ignored.
        /// </summary>
        private void OpenTombProspectorsLink(object? sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.tombprospectors.com",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hands over this window's own settings object: SettingsWindow changes it in place, so
        /// the next save of the settings from here keeps the new values. A backup restored there
        /// is read in afterwards, unless there are unsaved edits.
        /// </summary>
        private async void OpenSettingsWindow()
        {
            var settingsWindow = new SettingsWindow(_appSettings);
            await settingsWindow.ShowDialog(this);
            if (!_isDataModified) await ReloadSelectedSaveFileAsync();
        }

        private async void SaveChangesButton_Click(object? sender, RoutedEventArgs e)
        {
            await SaveChangesInternalAsync();
        }

        /// <summary>
        /// Writes the whole buffer over the selected save file. BackupManager makes an automatic
        /// backup first when auto-backup is enabled in the settings.
        /// </summary>
        private async Task SaveChangesInternalAsync()
        {
            if (_saveFileBytes == null || _discoveredSaveFilesComboBox.SelectedItem is not DiscoveredSaveFile saveFile)
            {
                UpdateStatus("Error: No save file loaded.");
                return;
            }

            try
            {
                string backupResult = await BackupManager.CreateAutoBackupAsync(saveFile.FilePath, "save");
                await File.WriteAllBytesAsync(saveFile.FilePath, _saveFileBytes);

                _isDataModified = false;
                _saveChangesButton.IsEnabled = false;
                if (_revertChangesButton != null) _revertChangesButton.IsEnabled = false;
                UpdateStatus($"Saved changes to {saveFile.DisplayName}. {backupResult}".Trim());
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error saving file: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops the edits by reading the save file again and showing the selected headstone anew.
        /// </summary>
        private async void RevertChangesButton_Click(object? sender, RoutedEventArgs e)
        {
            if (await ReloadSelectedSaveFileAsync() is DiscoveredSaveFile saveFile)
            {
                UpdateStatus($"Discarded changes to {saveFile.DisplayName}.");
            }
        }

        /// <summary>
        /// Reads the selected save file again and shows the selected headstone anew; gives the
        /// save, or null when none is selected or reading failed.
        /// </summary>
        private async Task<DiscoveredSaveFile?> ReloadSelectedSaveFileAsync()
        {
            if (_discoveredSaveFilesComboBox.SelectedItem is not DiscoveredSaveFile saveFile) return null;

            try
            {
                _saveFileBytes = await File.ReadAllBytesAsync(saveFile.FilePath);
                _inventoryOffset = AvaloniaHeadstoneReader.FindInventoryOffset(_saveFileBytes);

                _isDataModified = false;
                _saveChangesButton.IsEnabled = false;
                if (_revertChangesButton != null) _revertChangesButton.IsEnabled = false;
                RefreshAllDataAfterApply();
                return saveFile;
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error reloading save file: {ex.Message}");
                return null;
            }
        }
    }
}
