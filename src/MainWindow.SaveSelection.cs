/*
 * Finds save files for the editor and loads the selected one into memory, in one of two modes
 * chosen by the UseCustomSaveFolder setting: a shadPS4 folder searched under user/savedata, or a
 * folder searched directly. Startup and the mode switch both go through LoadPathForCurrentMode,
 * which picks the mode's default or last path and hands it to LoadAndScanFolder to fill
 * DiscoveredSaveFiles. Choosing an entry in the save combo box reads the whole file into
 * _saveFileBytes and finds _inventoryOffset. The six headstones are fixed 125-byte blocks at a set
 * distance from that offset. Picking a headstone copies its block and feeds the hex dump, property
 * editors and rite, fourth-layer and poison combo boxes, and settings are written back through
 * ConfigurationManager after most path or selection changes.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage; // For IStorageProvider
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using System.Threading.Tasks;

namespace DorriLio.AvaloniaGUI
{
    public partial class MainWindow : Window
    {
        // Core initialization and state loading methods
        private async Task InitializeShadPS4PathAsync()
        {
            // Sets the label, watermark and tooltips for the current mode before any path is
            // loaded, so the text box and status read correctly during the scan.
            UpdateModeUI();
            // Must finish before the restore below, because the lookup searches
            // DiscoveredSaveFiles, which only this scan fills.
            await LoadPathForCurrentMode(); // This will load last used or default path and scan

            // The last selected file is restored only if it still exists on disk; otherwise the
            // headstone list is put into its empty state.
            if (!string.IsNullOrEmpty(_appSettings.LastSelectedIndividualSaveFilePath) &&
                File.Exists(_appSettings.LastSelectedIndividualSaveFilePath))
            {
                // Matches on the exact stored path string, so a file that exists but lies outside
                // the folder just scanned, such as one found in the other mode, is not found.
                var foundSaveFile = DiscoveredSaveFiles.FirstOrDefault(f => f.FilePath == _appSettings.LastSelectedIndividualSaveFilePath);
                if (foundSaveFile != null)
                {
                    _discoveredSaveFilesComboBox.SelectedItem = foundSaveFile;
                    // SelectionChanged handler will call UpdateHeadstoneSelectionForSaveFile
                }
                else
                {
                    // Forgets the stale selection and persists that at once, so the next start
                    // does not try it again; the save runs on a worker thread to keep the UI
                    // responsive.
                    _appSettings.LastSelectedIndividualSaveFilePath = null;
                    await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));
                    UpdateHeadstoneSelectionForSaveFile(null);
                }
            }
            else
            {
                // Null puts a placeholder item in the headstone combo box and disables it.
                UpdateHeadstoneSelectionForSaveFile(null);
            }
        }

        /// <summary>
        /// Passes the path straight to LoadAndScanFolder; nothing here is specific to shadPS4 mode.
        /// </summary>
        private async Task LoadAndScanShadPS4Folder(string shadPS4Path) // For shadPS4 mode
        {
            await LoadAndScanFolder(shadPS4Path);
        }

        /// <summary>
        /// Rescans a folder from scratch: the old list and all headstone controls are cleared
        /// first, so a failed or empty scan leaves nothing from the previous folder on screen. On
        /// the two error returns the settings are not touched; otherwise the folder becomes the
        /// last path for the current mode even when no saves were found.
        /// </summary>
        private async Task LoadAndScanFolder(string folderPath)
        {
            // Writes the bare path, so any " (Default)" suffix the caller put in the text box is
            // replaced here.
            _shadPS4FolderPathTextBox.Text = folderPath;
            DiscoveredSaveFiles.Clear();
            ClearAllHeadstoneDataAndControls(true);

            if (!Directory.Exists(folderPath))
            {
                UpdateStatus($"Error: Folder not found at '{folderPath}'.");
                return;
            }

            List<string> savefiles;

            // The mode decides the search: custom mode looks in the folder and its direct
            // subfolders, shadPS4 mode walks the emulator's user/savedata tree.
            if (_appSettings.UseCustomSaveFolder)
            {
                // Custom savefolder mode: direct search of folder
                savefiles = await Task.Run(() => GetSavefilesFromCustomFolder(folderPath));
                
                if (savefiles.Count == 0)
                {
                    UpdateStatus($"No Bloodborne save files found in '{folderPath}'. Make sure the folder contains userdata files.");
                }
            }
            else
            {
                // Standard shadPS4 mode
                if (!Directory.Exists(Path.Combine(folderPath, "user")))
                {
                    // A folder without a user subfolder is rejected before scanning, and the
                    // return skips the settings save, so an invalid pick does not become the last
                    // shadPS4 path.
                    UpdateStatus($"Error: '{Path.GetFileName(folderPath)}' does not appear to be a valid shadPS4 folder (missing 'user' subdirectory).");
                    return;
                }

                // File-system probing runs off the UI thread; the await resumes here before
                // DiscoveredSaveFiles and the status are touched.
                savefiles = await Task.Run(() => GetSavefilesFromShadPS4(folderPath));
                
                if (savefiles.Count == 0)
                {
                    UpdateStatus($"No Bloodborne save files found in '{folderPath}'.");
                }
            }

            if (savefiles.Count > 0)
            {
                foreach (var savefile in savefiles)
                {
                    // The bare file name is the fallback label if the path walk below finds no
                    // parent or throws.
                    var displayName = Path.GetFileName(savefile);
                    try
                    {
                        // Walks up from the file: its parent is the folder holding it (SPRJ0005 in
                        // shadPS4 mode), the next parent is the title folder, and that one's
                        // parent is the profile folder whose name goes into the label.
                        var parentDir = Path.GetDirectoryName(savefile);
                        if (parentDir != null)
                        {
                            var gameDataDir = Directory.GetParent(parentDir);
                            if (gameDataDir != null)
                            {
                                var profileDir = Directory.GetParent(gameDataDir.FullName);
                                if (profileDir != null)
                                {
                                    var filename = Path.GetFileNameWithoutExtension(savefile);
                                    // Example:
                                    // .../savedata/<profile>/<title>/SPRJ0005/userdata0003 first
                                    // becomes "<profile> - Slot 0003".
                                    displayName = $"{profileDir.Name} - {filename.Replace("userdata", "Slot ")}";
                                    // When the characters after the eighth parse as a number the
                                    // label is replaced again: "0003" gives slot 3 and the label
                                    // "<profile> - Slot 0003", so saves of different profiles
                                    // stay apart. A name shorter than eight characters makes
                                    // Substring throw, and the catch keeps the bare file name.
                                    if (int.TryParse(filename.Substring(8), out int slotNumber))
                                    {
                                        displayName = $"{profileDir.Name} - Slot {slotNumber:D4}";
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { /* Format display name with fallback */ }

                    // Each entry keeps the full path for loading and the label for display; the
                    // selection handler and the startup restore work with FilePath.
                    DiscoveredSaveFiles.Add(new DiscoveredSaveFile(savefile, displayName));
                }
                UpdateStatus($"Found {DiscoveredSaveFiles.Count} save file(s) in '{Path.GetFileName(folderPath)}'. Select one below.");
            }

            // Update appropriate last path in settings
            if (_appSettings.UseCustomSaveFolder)
            {
                // Each mode keeps its own last path, so scanning in one mode does not overwrite
                // the other mode's folder.
                _appSettings.LastCustomSaveFolderPath = folderPath;
            }
            else
            {
                _appSettings.LastShadPS4FolderPath = folderPath;
            }
            // Saved after every scan that got past the folder checks, including one that found no
            // files.
            await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));
        }

        /// <summary>
        /// Searches each profile folder under user/savedata for the listed title folders and,
        /// inside each one's SPRJ0005 folder, the fixed names userdata0000 to userdata0009; other
        /// file names are never returned. It uses no UI state, so it can run inside Task.Run.
        /// </summary>
        public static List<string> GetSavefilesFromShadPS4(string shadPS4Path)
        {
            var savefiles = new List<string>();
            // Title folder names checked under every profile; a title that is absent is skipped.
            var blTitles = new List<string> { "CUSA00900", "CUSA00207", "CUSA03173", "CUSA00208", "CUSA01363" };
            var savedataBasePath = Path.Combine(shadPS4Path, "user", "savedata");

            // A missing savedata folder yields an empty list rather than an exception.
            if (!Directory.Exists(savedataBasePath))
            {
                 return savefiles;
            }

            // Unlike the custom-folder search this method has no try/catch, so an I/O exception
            // from a directory listing propagates to the awaiting caller.
            foreach (var profileDir in Directory.GetDirectories(savedataBasePath))
            {
                foreach (var titleId in blTitles)
                {
                    var specificTitlePath = Path.Combine(profileDir, titleId, "SPRJ0005");
                    if (Directory.Exists(specificTitlePath))
                    {
                        // Slots 0 to 9 are probed by exact name; D4 padding gives userdata0000
                        // through userdata0009.
                        for (int i = 0; i <= 9; i++)
                        {
                            var filePath = Path.Combine(specificTitlePath, $"userdata{i:D4}");
                            if (File.Exists(filePath))
                            {
                                savefiles.Add(filePath);
                            }
                        }
                    }
                }
            }
            // Sorting by full path groups results by profile and then by title folder; Distinct
            // drops any repeated path.
            return savefiles.Distinct().OrderBy(f => f).ToList();
        }

        /// <summary>
        /// Searches in up to three steps: exact slot names in the folder, exact slot names one
        /// level down, and, only if both found nothing, any file whose name starts with userdata at
        /// those same two levels. Nothing deeper than one subfolder is searched.
        /// </summary>
        public static List<string> GetSavefilesFromCustomFolder(string folderPath)
        {
            var savefiles = new List<string>();
            if (!Directory.Exists(folderPath))
            {
                return savefiles;
            }

            // Any I/O error ends the search early, and the files collected before it are still
            // returned.
            try
            {
                // Look for userdata0000 - userdata0009 directly in the folder
                for (int i = 0; i <= 9; i++)
                {
                    var filePath = Path.Combine(folderPath, $"userdata{i:D4}");
                    if (File.Exists(filePath))
                    {
                        savefiles.Add(filePath);
                    }
                }

                // Look for userdata files in immediate subdirectories
                var subdirectories = Directory.GetDirectories(folderPath);
                // The folder and subfolder searches both run, so saves lying in the folder itself
                // and in its subfolders are all returned.
                foreach (var subdir in subdirectories)
                {
                    for (int i = 0; i <= 9; i++)
                    {
                        var filePath = Path.Combine(subdir, $"userdata{i:D4}");
                        if (File.Exists(filePath))
                        {
                            savefiles.Add(filePath);
                        }
                    }
                }

                // If still no files found, search with a broader file name pattern
                if (savefiles.Count == 0)
                {
                    // Look for any files matching pattern userdata* directly in the folder
                    var directFiles = Directory.GetFiles(folderPath, "userdata*", SearchOption.TopDirectoryOnly);
                    // The wildcard fallback accepts any suffix, such as userdata0010 or
                    // userdata0000.bak, which the exact-name steps never match.
                    savefiles.AddRange(directFiles);

                    // Look for any files matching pattern userdata* in immediate subdirectories
                    foreach (var subdir in subdirectories)
                    {
                        var subdirFiles = Directory.GetFiles(subdir, "userdata*", SearchOption.TopDirectoryOnly);
                        savefiles.AddRange(subdirFiles);
                    }
                }
            }
            catch (Exception)
            {
                // Handle any errors silently
            }

            // Filter and sort results
            return savefiles.Distinct().OrderBy(f => f).ToList();
        }

        // Event Handlers
        private async void SelectShadPS4FolderButton_Click(object? sender, RoutedEventArgs e)
        {
            // The storage provider comes from the window's top level; without one no picker can
            // open.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            // The picker title follows the mode, matching the label set by UpdateModeUI.
            string title = _appSettings.UseCustomSaveFolder ? "Select Savefolder" : "Select shadPS4 Folder";

            var storageProvider = topLevel.StorageProvider;
            var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
            var selectedFolders = await storageProvider.OpenFolderPickerAsync(options);

            // A cancelled picker returns an empty list, which leaves the current folder and list
            // untouched.
            if (selectedFolders.Count >= 1)
            {
                // LocalPath turns the picker's URI into a file-system path.
                var folderPath = selectedFolders.First().Path.LocalPath;
                _shadPS4FolderPathTextBox.Text = folderPath;
                await LoadAndScanFolder(folderPath);
                
                // With no save selected after the rescan, the headstone list is put into its
                // placeholder state.
                if (_discoveredSaveFilesComboBox.SelectedItem == null)
                {
                     UpdateHeadstoneSelectionForSaveFile(null);
                }
            }
        }

        /// <summary>
        /// Stores the path currently in the text box as the default for the active mode; a default
        /// takes priority over the last path in LoadPathForCurrentMode.
        /// </summary>
        private void SetDefaultShadPS4PathButton_Click(object? sender, RoutedEventArgs e)
        {
            // Strips the " (Default)" marker so a path already shown as default can be set again;
            // for example "/emu (Default)" becomes "/emu".
            string currentPath = _shadPS4FolderPathTextBox.Text?.Replace(" (Default)", "").Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
            {
                if (_appSettings.UseCustomSaveFolder)
                {
                    _appSettings.DefaultCustomSaveFolderPath = currentPath;
                    UpdateStatus($"Default custom savefolder set to: {currentPath}");
                }
                else
                {
                    _appSettings.DefaultShadPS4FolderPath = currentPath;
                    UpdateStatus($"Default shadPS4 folder set to: {currentPath}");
                }
                
                // Saved synchronously on the UI thread, unlike the Task.Run saves elsewhere in
                // this class.
                ConfigurationManager.SaveSettings(_appSettings);
                // The marker shows that the displayed folder is now the default for this mode.
                _shadPS4FolderPathTextBox.Text = currentPath + " (Default)";
            }
            else
            {
                // An empty text box or a folder that no longer exists leaves the settings
                // unchanged.
                UpdateStatus("Please select a valid folder first to set as default.");
            }
        }

        // Folder Mode Switching
        private async void SwitchModeButton_Click(object? sender, RoutedEventArgs e)
        {
            // Check for unsaved changes before switching modes
            if (!await CheckUnsavedChangesAsync())
            {
                // Cancelling the unsaved-changes prompt leaves the mode and settings unchanged.
                return;
            }

            // Save current path to appropriate settings before switching
            var currentPath = _shadPS4FolderPathTextBox.Text?.Replace(" (Default)", "").Trim() ?? string.Empty;
            // The path is recorded for the outgoing mode before the flag flips, so switching back
            // later can return to it when that mode has no default.
            if (!string.IsNullOrEmpty(currentPath))
            {
                if (_appSettings.UseCustomSaveFolder)
                {
                    _appSettings.LastCustomSaveFolderPath = currentPath;
                }
                else
                {
                    _appSettings.LastShadPS4FolderPath = currentPath;
                }
            }

            // Switch mode
            _appSettings.UseCustomSaveFolder = !_appSettings.UseCustomSaveFolder;
            
            // Label and tooltips switch first, then the new mode's default or last folder is
            // loaded and scanned.
            UpdateModeUI();
            await LoadPathForCurrentMode();
            
            // Persists the flipped flag; this also covers the case where no folder was found, in
            // which LoadPathForCurrentMode saves nothing itself.
            await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));
        }

        /// <summary>
        /// Only text and tooltips change; the same text box and buttons serve both modes.
        /// </summary>
        private void UpdateModeUI()
        {
            if (_appSettings.UseCustomSaveFolder)
            {
                _pathModeLabel.Text = "SAVEFOLDER directly:";
                _shadPS4FolderPathTextBox.Watermark = "Path to folder containing userdata files";
                ToolTip.SetTip(_selectShadPS4FolderButton, "Browse and select folder containing your savefiles (userdata0000 etc.)");
                ToolTip.SetTip(_setDefaultShadPS4PathButton, "Save current custom savefolder as default");
            }
            else
            {
                _pathModeLabel.Text = "shadPS4 PATH:";
                _shadPS4FolderPathTextBox.Watermark = "Path to your shadPS4 folder";
                ToolTip.SetTip(_selectShadPS4FolderButton, "Browse and select your shadPS4 installation folder");
                ToolTip.SetTip(_setDefaultShadPS4PathButton, "Save current path as default");
            }
        }

        /// <summary>
        /// Picks the folder for the active mode: the default if it is set and exists, else the last
        /// path if it exists, else none. Example: a default folder that was deleted is skipped and
        /// the last path is used instead.
        /// </summary>
        private async Task LoadPathForCurrentMode()
        {
            string pathToLoad = null;
            bool isDefault = false;

            if (_appSettings.UseCustomSaveFolder)
            {
                // Custom savefolder mode
                if (!string.IsNullOrEmpty(_appSettings.DefaultCustomSaveFolderPath) && Directory.Exists(_appSettings.DefaultCustomSaveFolderPath))
                {
                    pathToLoad = _appSettings.DefaultCustomSaveFolderPath;
                    isDefault = true;
                }
                else if (!string.IsNullOrEmpty(_appSettings.LastCustomSaveFolderPath) && Directory.Exists(_appSettings.LastCustomSaveFolderPath))
                {
                    pathToLoad = _appSettings.LastCustomSaveFolderPath;
                }
            }
            else
            {
                // Standard shadPS4 mode
                if (!string.IsNullOrEmpty(_appSettings.DefaultShadPS4FolderPath) && Directory.Exists(_appSettings.DefaultShadPS4FolderPath))
                {
                    pathToLoad = _appSettings.DefaultShadPS4FolderPath;
                    isDefault = true;
                }
                else if (!string.IsNullOrEmpty(_appSettings.LastShadPS4FolderPath) && Directory.Exists(_appSettings.LastShadPS4FolderPath))
                {
                    pathToLoad = _appSettings.LastShadPS4FolderPath;
                }
            }

            if (!string.IsNullOrEmpty(pathToLoad))
            {
                // The " (Default)" marker shown here is stripped again by the button handlers
                // before they use the text.
                _shadPS4FolderPathTextBox.Text = isDefault ? pathToLoad + " (Default)" : pathToLoad;
                await LoadAndScanFolder(pathToLoad);
            }
            else
            {
                // With no usable folder the list and headstone controls are emptied and the user
                // is prompted; settings are not saved on this path.
                _shadPS4FolderPathTextBox.Text = "";
                DiscoveredSaveFiles.Clear();
                ClearAllHeadstoneDataAndControls(true);
                UpdateStatus(_appSettings.UseCustomSaveFolder 
                    ? "Please select a folder containing your savefiles." 
                    : "Please select a shadPS4 folder.");
            }
        }

        /// <summary>
        /// Returns true when the caller may continue; only _isDataModified triggers the prompt.
        /// </summary>
        private async Task<bool> CheckUnsavedChangesAsync()
        {
            if (_isDataModified)
            {
                var dialog = new SimpleMessageDialog("Unsaved Changes", "You have unsaved changes. Do you want to proceed and lose these changes?");
                // Starts false, so closing the dialog without pressing either button counts as
                // cancel.
                bool proceed = false;
                dialog.AddButton("Proceed (Lose Changes)", () => { proceed = true; });
                dialog.AddButton("Cancel", () => { proceed = false; });
                // proceed is read only after the modal dialog has been closed.
                await dialog.ShowDialog(this);
                return proceed;
            }
            return true;
        }

        /// <summary>
        /// Runs on every change of the save list selection, including when the selection is set in
        /// code during startup. Reverting a cancelled change below does not run it again.
        /// </summary>
        private async void DiscoveredSaveFilesComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Headstone 1 is shown first, unless the Dungeon Manager switched the save and keeps
            // its own headstone.
            int headstoneIndex = Math.Max(_pendingHeadstoneIndex, 0);
            _pendingHeadstoneIndex = -1;

            if (!await CheckUnsavedChangesAsync())
            {
                // Revert selection; the handler is detached meanwhile, so the revert does not ask
                // again
                _discoveredSaveFilesComboBox.SelectionChanged -= DiscoveredSaveFilesComboBox_SelectionChanged;
                if (e.RemovedItems.Count > 0)
                {
                     // Puts the previous save back in the combo box; the in-memory bytes and edits
                     // were not touched, so they still belong to it.
                     _discoveredSaveFilesComboBox.SelectedItem = e.RemovedItems[0];
                }
                else
                {
                    // With no previous item the selection is cleared instead.
                    _discoveredSaveFilesComboBox.SelectedIndex = -1;
                }
                _discoveredSaveFilesComboBox.SelectionChanged += DiscoveredSaveFilesComboBox_SelectionChanged;
                return;
            }

            // Edits are dropped from here on: the flag is reset and every write button disabled
            // before new data loads.
            _isDataModified = false;
            _saveChangesButton.IsEnabled = false;
            _applyRitesButton.IsEnabled = false;
            _applyStatusButton.IsEnabled = false;

            DiscoveredSaveFile? selectedSave = _discoveredSaveFilesComboBox.SelectedItem as DiscoveredSaveFile;

            if (selectedSave != null)
            {
                // A save listed earlier may have been removed since the scan.
                if (!File.Exists(selectedSave.FilePath))
                {
                    UpdateStatus($"Error: Selected save file '{selectedSave.DisplayName}' no longer exists at '{selectedSave.FilePath}'.");
                    _appSettings.LastSelectedIndividualSaveFilePath = null;
                    await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));
                    UpdateHeadstoneSelectionForSaveFile(null);
                    _saveFileBytes = null;
                    _inventoryOffset = -1;
                    return; 
                }

                // The path is remembered once the file is known to exist and before it is read, so
                // a read failure still leaves it stored.
                _appSettings.LastSelectedIndividualSaveFilePath = selectedSave.FilePath;
                await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));

                UpdateStatus($"Selected: {selectedSave.DisplayName}. Loading headstones and save data...");
                try
                {
                    // The whole file is kept in memory; every headstone offset below indexes into
                    // this array.
                    _saveFileBytes = await File.ReadAllBytesAsync(selectedSave.FilePath);
                    // -1 means the inventory signature was not found, and no headstone can be
                    // located without it.
                    _inventoryOffset = AvaloniaHeadstoneReader.FindInventoryOffset(_saveFileBytes);
                    if (_inventoryOffset == -1)
                    {
                        UpdateStatus($"Error: Inventory signature not found in '{selectedSave.DisplayName}'. Cannot edit headstones.");
                        _saveFileBytes = null;
                        ClearAllHeadstoneDataAndControls(true);
                    }
                    else
                    {
                        // The offset is printed in hex, for example 4096 as 0x1000.
                        UpdateStatus($"Successfully loaded save file: {selectedSave.DisplayName}. Inventory at 0x{_inventoryOffset:X}.");
                        UpdateHeadstoneSelectionForSaveFile(selectedSave);
                    }
                }
                catch (Exception ex)
                {
                    _saveFileBytes = null;
                    _inventoryOffset = -1;
                    UpdateStatus($"Error loading save file '{selectedSave.DisplayName}': {ex.Message}");
                    ClearAllHeadstoneDataAndControls(true);
                }
                
                // When the headstone list was filled, selecting headstoneIndex fires
                // HeadstoneSelectionComboBox_SelectionChanged, which loads that headstone; otherwise
                // LoadHeadstoneData is called directly and reports in the status why nothing could
                // be shown.
                if (_headstoneSelectionComboBox.IsEnabled && _headstoneSelectionComboBox.Items.Count > 0 && _inventoryOffset != -1)
                {
                    var firstItem = _headstoneSelectionComboBox.Items[0]?.ToString();
                    if (firstItem != null && !firstItem.Equals("No headstones found", StringComparison.OrdinalIgnoreCase))
                    {
                        _headstoneSelectionComboBox.SelectedIndex = headstoneIndex;
                    }
                    else
                    {
                        LoadHeadstoneData(); 
                    }
                }
                else 
                {
                    LoadHeadstoneData();
                }
            }
            else 
            {
                // An empty selection clears the stored path and all loaded data.
                _appSettings.LastSelectedIndividualSaveFilePath = null;
                await Task.Run(() => ConfigurationManager.SaveSettings(_appSettings));

                UpdateStatus("No save file selected.");
                ClearAllHeadstoneDataAndControls(true);
                _saveFileBytes = null;
                _inventoryOffset = -1;
                _applyRitesButton.IsEnabled = false;
                _applyStatusButton.IsEnabled = false;
                
                // Both states depend on the now-empty headstone selection, so they are refreshed
                // here.
                UpdateSaveLocalDungeonButtonState();
                UpdateRiteSlotsEnabledState();
            }
        }
        
        /// <summary>
        /// Rebuilds the headstone list from scratch. Six entries appear only when a save is loaded
        /// with a found inventory and the whole area, six blocks of 125 bytes starting 88328 bytes
        /// past the inventory, lies inside the file.
        /// </summary>
        private void UpdateHeadstoneSelectionForSaveFile(DiscoveredSaveFile? saveFile)
        {
            _headstoneSelectionComboBox.Items.Clear();
            if (saveFile != null && _inventoryOffset != -1 && _saveFileBytes != null)
            {
                int headstonesAreaOffset = 88328; 
                int headstoneDataSize = 125;    
                int headstonesTotalAreaSize = 6 * headstoneDataSize; 

                // Example: an inventory at 4096 needs at least 4096 + 88328 + 750 = 93174 bytes; a
                // shorter file gets the out-of-bounds placeholder.
                if (_inventoryOffset + headstonesAreaOffset + headstonesTotalAreaSize <= _saveFileBytes.Length)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        // GetSelectedHeadstoneZeroBasedIndex parses this text back, so the
                        // "Headstone N" format must stay as it is.
                        _headstoneSelectionComboBox.Items.Add($"Headstone {i + 1}");
                    }
                    _headstoneSelectionComboBox.IsEnabled = true;
                }
                else
                {
                    // This placeholder also starts with "Headstone ", but its remainder does not
                    // parse as a number, so it still maps to index -1.
                    _headstoneSelectionComboBox.Items.Add("Headstone data out of bounds");
                    _headstoneSelectionComboBox.IsEnabled = false;
                    ClearAllHeadstoneDataAndControls(false);
                }
            }
            else
            {
                _headstoneSelectionComboBox.Items.Add("No headstones available");
                _headstoneSelectionComboBox.IsEnabled = false;
                ClearAllHeadstoneDataAndControls(false);
            }
        }

        /// <summary>
        /// Every headstone change reloads its block and then refreshes the save-dungeon button and
        /// rite slot enabled states.
        /// </summary>
        private void HeadstoneSelectionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            LoadHeadstoneData();
            
            UpdateSaveLocalDungeonButtonState();
            UpdateRiteSlotsEnabledState();
        }

        /// <summary>
        /// Recovers the index from the displayed text: "Headstone 4" gives 3. Placeholders or no
        /// selection give -1.
        /// </summary>
        private int GetSelectedHeadstoneZeroBasedIndex()
        {
            if (_headstoneSelectionComboBox.SelectedItem is string selectedText && selectedText.StartsWith("Headstone "))
            {
                if (int.TryParse(selectedText.Replace("Headstone ", ""), out int displayedNum))
                {
                    return displayedNum - 1;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Computes where the selected block starts in _saveFileBytes: inventory + 88328 + index ×
        /// 125. Example: inventory 4096 and Headstone 3 give 4096 + 88328 + 250 = 92674. The end of
        /// the block is not checked here; LoadHeadstoneData does that.
        /// </summary>
        private int GetSelectedHeadstoneBaseOffset()
        {
            if (_inventoryOffset == -1 || _saveFileBytes == null) return -1;
            int headstoneZeroIndex = GetSelectedHeadstoneZeroBasedIndex();
            if (headstoneZeroIndex == -1) return -1; // No valid headstone selected

            return _inventoryOffset + 88328 + (headstoneZeroIndex * 125);
        }

        /// <summary>
        /// Resets the detail controls, then fills them from the selected block. Order matters:
        /// handlers come off before any combo box is set and go back on only after all population
        /// is done.
        /// </summary>
        private void LoadHeadstoneData()
        {
            ClearRawHexDump();
            HeadstonePropertyEditors.Clear();

            // Temporarily remove event handlers to prevent premature triggering
            _riteSlot1ComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;
            // Removing a handler that is not attached does nothing, and removing before adding
            // keeps each handler from being attached twice over repeated loads.
            _riteSlot2ComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;
            _riteSlot3ComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;
            _riteSlot4ComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;
            _poisonStatusComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;
            _fourthLayerStatusComboBox.SelectionChanged -= EnhancementComboBox_SelectionChanged;

            // Reset selections to default values first
            _riteSlot1ComboBox.SelectedIndex = 0;
            _riteSlot2ComboBox.SelectedIndex = 0;
            _riteSlot3ComboBox.SelectedIndex = 0;
            _riteSlot4ComboBox.SelectedIndex = 0;
            _poisonStatusComboBox.SelectedIndex = 0;
            _fourthLayerStatusComboBox.IsVisible = true;  // Will be updated later based on dungeon type
            
            // Apply buttons start disabled on every load; nothing in this method enables them
            // again.
            _applyRitesButton.IsEnabled = false;
            _applyStatusButton.IsEnabled = false;

            if (_saveFileBytes == null || _inventoryOffset == -1)
            {
                UpdateStatus("Save file not loaded or inventory offset not found.");
                return;
            }

            int baseOffset = GetSelectedHeadstoneBaseOffset();
            if (baseOffset == -1)
            {
                UpdateStatus("No valid headstone selected.");
                return;
            }

            // Guards the 125-byte copy, since GetSelectedHeadstoneBaseOffset checks neither end of
            // the file.
            if (baseOffset < 0 || (baseOffset + 125) > _saveFileBytes.Length)
            {
                UpdateStatus($"Error: Headstone data offset 0x{baseOffset:X} is out of bounds for the save file.");
                return;
            }
            // A private copy of the block goes to the display and editor methods; the hex dump
            // reads the same 125 bytes straight from the full file.
            byte[] headstoneData = new byte[125];
            Array.Copy(_saveFileBytes, baseOffset, headstoneData, 0, 125);

            UpdateDungeonInfoDisplay(headstoneData);
            _rawHexDumpTextBox.Text = AvaloniaHeadstoneReader.GenerateHexDump(_saveFileBytes, baseOffset, 125);
            PopulateHeadstonePropertyEditors(headstoneData);
            PopulateRiteAndPoisonSelections(headstoneData);
            
            // Re-add event handlers after data population
            _riteSlot1ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot2ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot3ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _riteSlot4ComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _poisonStatusComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;
            _fourthLayerStatusComboBox.SelectionChanged += EnhancementComboBox_SelectionChanged;

            // The number is recomputed from the combo box text, so the message shows the same
            // 1-based number as the list.
            UpdateStatus($"Loaded data for Headstone {GetSelectedHeadstoneZeroBasedIndex() + 1} (Offset 0x{baseOffset:X}).");
            UpdateSaveLocalDungeonButtonState();
            UpdateRiteSlotsEnabledState();
        }

        /// <summary>
        /// Each rite slot reads from its own position in the block, 0x3C, 0x44, 0x4C and 0x54,
        /// eight bytes apart. Fourth-layer status is set before poison.
        /// </summary>
        private void PopulateRiteAndPoisonSelections(byte[] headstoneData)
        {
            // Populate and select Rite slots using the smart method
            SelectSmartRiteComboBox(_riteSlot1ComboBox, RiteOptions, headstoneData, 0x3C);
            SelectSmartRiteComboBox(_riteSlot2ComboBox, RiteOptions, headstoneData, 0x44);
            SelectSmartRiteComboBox(_riteSlot3ComboBox, RiteOptions, headstoneData, 0x4C);
            SelectSmartRiteComboBox(_riteSlot4ComboBox, RiteOptions, headstoneData, 0x54);
            
            // Populate and select 4th Layer status using smart method
            SelectSmartFourthLayerComboBox(_fourthLayerStatusComboBox, FourthLayerOptions, headstoneData);
            
            // Populate and select Poison status using smart method
            SelectSmartPoisonComboBox(_poisonStatusComboBox, PoisonOptions, headstoneData);
        }
        
        /// <summary>
        /// Sets the poison box from the block. Blocks shorter than 0x3C bytes are ignored, which
        /// also keeps the read of byte 0x3B in range.
        /// </summary>
        private void SelectSmartPoisonComboBox(ComboBox comboBox, IEnumerable<EnhancementItem> options, byte[] headstoneData)
        {
            if (headstoneData.Length < 0x3C) return;
            // When the dungeon cannot have poison, the list is replaced by a single N/A item and
            // the box stays visible but disabled.
            bool dungeonPendulumPossible = AvaloniaHeadstoneReader.IsPoisonPossibleForDungeon(headstoneData);
            _poisonStatusComboBox.IsVisible = true;

            // Always show poison ComboBox, but disable if dungeon doesn't support pendulums
            if (!dungeonPendulumPossible)
            {
                // Create fake option to indicate not applicable
                var notApplicableOption = new EnhancementItem("N/A", null);
                PoisonOptions.Clear();
                PoisonOptions.Add(notApplicableOption);
                _poisonStatusComboBox.ItemsSource = null;
                _poisonStatusComboBox.ItemsSource = PoisonOptions;
                _poisonStatusComboBox.SelectedItem = notApplicableOption;
                _poisonStatusComboBox.IsEnabled = false; // Disable the ComboBox
                return;
            }

            _poisonStatusComboBox.IsEnabled = true; // Enable for pendulum dungeons

            // Byte 0x3B gives the current state: 0x0A or 0x0D count as on, any other value as off.
            byte poisonByte = headstoneData[0x3B];
            string dungeonType = AvaloniaHeadstoneReader.GetActualDungeonType(headstoneData);
            // Rebuilds PoisonOptions for this dungeon before choosing, so the label match below
            // sees that dungeon's labels.
            UpdatePoisonOptionsForDungeonType(dungeonType);

            // Determine selected option based on actual headstone value
            bool expectedToBeEnabled = poisonByte == 0x0A || poisonByte == 0x0D;

            // Options are found by label prefix, so every label must begin with "Off" or "On".
            // Example: Pthumeru4 with 0x0D selects "On (20%)"; Isz5 has no On option, so 0x0A
            // falls to the last branch and selects "Off (100%)".
            var disabledOption = PoisonOptions.FirstOrDefault(opt => opt.DisplayName.StartsWith("Off"));
            var enabledOption = PoisonOptions.FirstOrDefault(opt => opt.DisplayName.StartsWith("On"));

            if (expectedToBeEnabled && enabledOption != null)
            {
                comboBox.SelectedItem = enabledOption;
            }
            else if (!expectedToBeEnabled && disabledOption != null)
            {
                comboBox.SelectedItem = disabledOption;
            }
            else
            {
                // Falls back to the first option if no label starts with "Off".
                comboBox.SelectedItem = disabledOption ?? PoisonOptions.FirstOrDefault();
            }
        }


        /// <summary>
        /// Labels differ by dungeon type, and the second EnhancementItem argument is null in every
        /// case, so only the label tells the options apart.
        /// </summary>
        private void UpdatePoisonOptionsForDungeonType(string dungeonType)
        {
            PoisonOptions.Clear();

            switch (dungeonType)
            {
                case "Hintertomb2":
                case "Hintertomb3":
                    PoisonOptions.Add(new EnhancementItem("Off", null));
                    PoisonOptions.Add(new EnhancementItem("On (100%)", null));
                    break;

                case "Pthumeru4":
                case "Pthumeru5":
                    PoisonOptions.Add(new EnhancementItem("Off (80%)", null));
                    PoisonOptions.Add(new EnhancementItem("On (20%)", null));
                    break;
                // Isz5 gets a single option, so its poison box can only show off.
                case "Isz5":
                    PoisonOptions.Add(new EnhancementItem("Off (100%)", null));
                    break;
                // Any other dungeon name, including an unrecognised one, gets a plain Off/On pair.
                default:
                    PoisonOptions.Add(new EnhancementItem("Off", null));
                    PoisonOptions.Add(new EnhancementItem("On", null));
                    break;
            }

            // Force UI refresh by resetting ItemsSource
            _poisonStatusComboBox.ItemsSource = null;
            _poisonStatusComboBox.ItemsSource = PoisonOptions;
        }

        /// <summary>
        /// Empties the hex dump, the info lines and the property rows, puts the rite and status
        /// boxes back on their first entry and disables both APPLY buttons, the rite boxes and Save
        /// LOCALLY. With true the headstone list is emptied too.
        /// </summary>
        private void ClearAllHeadstoneDataAndControls(bool clearHeadstoneList)
        {
            ClearRawHexDump();
            _dungeonTypeHexInfoTextBlock.Text = string.Empty;
            _joinReqsHexInfoTextBlock.Text = string.Empty;
            HeadstonePropertyEditors.Clear();
            (this.FindControl<ScrollViewer>("PropertiesPage1")?.Content as StackPanel)?.Children.Clear();
            (this.FindControl<ScrollViewer>("PropertiesPage2")?.Content as StackPanel)?.Children.Clear();

            foreach (var comboBox in new[] { _riteSlot1ComboBox, _riteSlot2ComboBox, _riteSlot3ComboBox, _riteSlot4ComboBox, _fourthLayerStatusComboBox, _poisonStatusComboBox })
            {
                comboBox.SelectedIndex = 0;
            }
            // Disabled after the reset, which raises the selection handler that enables them.
            _applyRitesButton.IsEnabled = false;
            _applyStatusButton.IsEnabled = false;

            if (clearHeadstoneList)
            {
                _headstoneSelectionComboBox.Items.Clear();
                _headstoneSelectionComboBox.IsEnabled = false;
            }
            UpdateSaveLocalDungeonButtonState();
            UpdateRiteSlotsEnabledState();
        }

        private void ClearRawHexDump()
        {
            _rawHexDumpTextBox.Text = string.Empty;
            if (_advancedHexDumpTextBox != null) _advancedHexDumpTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Shows the dungeon type with its ID (bytes 0x10 to 0x13) and the join requirements: the
        /// rite byte of each of the four slots with its name.
        /// </summary>
        private void UpdateDungeonInfoDisplay(byte[] headstoneData)
        {
            string dungeonId = Convert.ToHexString(headstoneData, 0x10, 4);
            _dungeonTypeHexInfoTextBlock.Text = $"Dungeon Type: {AvaloniaHeadstoneReader.GetActualDungeonType(headstoneData)} (ID {dungeonId})";

            var rites = new[] { 0x3C, 0x44, 0x4C, 0x54 }
                .Select(offset => headstoneData[offset + 7])
                .Select(riteByte => $"{riteByte:X2} {GetRiteDisplayNameFromByte(riteByte)}");
            _joinReqsHexInfoTextBlock.Text = $"Join Requirements: {string.Join(" | ", rites)}";
        }

        /// <summary>
        /// The SAVESLOT item: the save's DisplayName, bound so that a reused item shows its new
        /// save.
        /// </summary>
        private static TextBlock CreateDiscoveredSaveFileItem(DiscoveredSaveFile saveFile)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(DiscoveredSaveFile.DisplayName)));
            return text;
        }

        /// <summary>
        /// Save LOCALLY needs a real headstone to take its bytes from.
        /// </summary>
        private void UpdateSaveLocalDungeonButtonState()
        {
            if (_saveLocalDungeonButton != null) _saveLocalDungeonButton.IsEnabled = GetSelectedHeadstoneBaseOffset() != -1;
        }

        private void UpdateRiteSlotsEnabledState()
        {
            bool hasHeadstone = GetSelectedHeadstoneBaseOffset() != -1;
            _riteSlot1ComboBox.IsEnabled = hasHeadstone;
            _riteSlot2ComboBox.IsEnabled = hasHeadstone;
            _riteSlot3ComboBox.IsEnabled = hasHeadstone;
            _riteSlot4ComboBox.IsEnabled = hasHeadstone;
        }

        /// <summary>
        /// Used by the Dungeon Manager for the saves it reads itself.
        /// </summary>
        public int FindInventoryOffset(byte[] saveFileBytes) => AvaloniaHeadstoneReader.FindInventoryOffset(saveFileBytes);

        /// <summary>
        /// The headstone to show once a save picked in the Dungeon Manager has loaded, or -1.
        /// </summary>
        private int _pendingHeadstoneIndex = -1;

        /// <summary>
        /// Selects in SAVESLOT the save chosen in the Dungeon Manager; the same save again changes
        /// nothing. The headstone the manager keeps, which it has just selected here, stays
        /// selected after the new save has loaded.
        /// </summary>
        public void SynchronizeSaveFileSelection(DiscoveredSaveFile saveFile)
        {
            if (_discoveredSaveFilesComboBox.SelectedItem == saveFile) return;
            _pendingHeadstoneIndex = _headstoneSelectionComboBox.SelectedIndex;
            _discoveredSaveFilesComboBox.SelectedItem = saveFile;
        }

        /// <summary>
        /// Selects the headstone chosen in the Dungeon Manager; -1 or an index the list does not
        /// hold leaves the selection as it is.
        /// </summary>
        public void SynchronizeHeadstoneSelection(int headstoneIndex)
        {
            if (_headstoneSelectionComboBox.IsEnabled && headstoneIndex >= 0 && headstoneIndex < _headstoneSelectionComboBox.ItemCount)
            {
                _headstoneSelectionComboBox.SelectedIndex = headstoneIndex;
            }
        }
    }
}
