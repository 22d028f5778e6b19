/*
 * Loads a chosen save file into memory, asks the main window for its inventory offset, and treats
 * six one-based headstone slots as fixed 140-byte regions after that offset, which can be tested
 * for content or overwritten with dungeon bytes. The changed buffer is handed back to the main
 * window. The file also fills the online and local dungeon collections, filters them by
 * case-insensitive search text, and mirrors the main window's save-file and headstone selection.
 * _saveFileBytes and _inventoryOffset are shared state, and the slot read and write methods return
 * early while the buffer is null or the offset is -1. _pendingHeadstoneIndex holds a headstone
 * choice made before the headstone list is rebuilt so that UpdateHeadstoneSelection can apply it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;

namespace DorriLio.AvaloniaGUI;

public partial class DungeonManagerWindow : Window
{
    private async Task HandleSaveFileSelection()
    {
        // Any selection that is not a DiscoveredSaveFile, including no selection, leaves the
        // loaded bytes and offset as they were.
        if (_saveFileComboBox?.SelectedItem is DiscoveredSaveFile selectedSaveFile)
        {
            try
            {
                _saveFileBytes = await File.ReadAllBytesAsync(selectedSaveFile.FilePath);
                // The fallback of -1 makes a missing main window look the same as an offset that
                // was not found.
                _inventoryOffset = _mainWindow?.FindInventoryOffset(_saveFileBytes) ?? -1;

                if (_inventoryOffset == -1)
                {
                    ShowErrorMessage("Could not find inventory offset in save file.");
                    // Empties and disables the headstone list, so no stale headstone stays chosen.
                    UpdateHeadstoneSelection();
                    return;
                }

                UpdateHeadstoneSelection();
            }
            catch (Exception ex)
            {
                // If the read itself throws, neither field has been assigned yet and the headstone
                // list is not rebuilt.
                ShowErrorMessage($"Error loading save file: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rebuilds the list with six fixed entries when a buffer and offset exist, and otherwise
    /// leaves it empty and disabled. The selection is chosen in this order: the pending index,
    /// which is then reset to -1, then the earlier index, then the first entry. For example, a
    /// pending 4 selects "Headstone 5", and with no pending index an earlier index of 2 stays at 2.
    /// </summary>
    private void UpdateHeadstoneSelection()
    {
        if (_headstoneComboBox == null) return;

        // Read before Clear, because clearing empties the list this index points into.
        int previousSelection = _headstoneComboBox.SelectedIndex;

        _headstoneComboBox.Items.Clear();
        _headstoneComboBox.IsEnabled = _saveFileBytes != null && _inventoryOffset != -1;

        if (_headstoneComboBox.IsEnabled)
        {
            for (int i = 1; i <= 6; i++)
            {
                _headstoneComboBox.Items.Add($"Headstone {i}");
            }

            if (_headstoneComboBox.Items.Count > 0)
            {
                if (_pendingHeadstoneIndex >= 0 && _pendingHeadstoneIndex < _headstoneComboBox.Items.Count)
                {
                    _headstoneComboBox.SelectedIndex = _pendingHeadstoneIndex;
                    _pendingHeadstoneIndex = -1;
                }
                else if (previousSelection >= 0 && previousSelection < _headstoneComboBox.Items.Count)
                {
                    _headstoneComboBox.SelectedIndex = previousSelection;
                }
                else
                {
                    _headstoneComboBox.SelectedIndex = 0;
                }
            }
        }
    }

    /// <summary>
    /// Slot is one-based. For slot 3 the region starts at inventory + 1328 + 2 * 140 = inventory +
    /// 1608 and covers 140 bytes. The method returns true at the first nonzero byte, so an all-zero
    /// region counts as empty.
    /// </summary>
    private bool HasHeadstoneData(int headstoneSlot)
    {
        if (_saveFileBytes == null || _inventoryOffset == -1) return false;

        const int HEADSTONE_SIZE = 140;
        const int FIRST_HEADSTONE_OFFSET_IN_INVENTORY = 1328;

        try
        {
            int headstoneOffset = _inventoryOffset + FIRST_HEADSTONE_OFFSET_IN_INVENTORY +
                                ((headstoneSlot - 1) * HEADSTONE_SIZE);

            for (int i = 0; i < HEADSTONE_SIZE; i++)
            {
                if (_saveFileBytes[headstoneOffset + i] != 0)
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Zero-based, while the slot methods here take one-based numbers, so index 0 matches slot 1.
    /// Returns -1 when nothing is selected or the combo box is absent.
    /// </summary>
    private int GetSelectedHeadstoneZeroBasedIndex()
    {
        return _headstoneComboBox?.SelectedIndex ?? -1;
    }

    /// <summary>
    /// Copies at most 140 bytes into the slot, using the same offset formula as HasHeadstoneData.
    /// Shorter input leaves the rest of the region unchanged, and longer input is cut off. Nothing
    /// is written to disk here. The updated buffer only goes to the main window.
    /// </summary>
    private void ApplyDungeonToSaveFile(byte[] rootChaliceBytes, int headstoneSlot)
    {
        if (_saveFileBytes == null || _inventoryOffset == -1) return;

        const int HEADSTONE_SIZE = 140;
        const int FIRST_HEADSTONE_OFFSET_IN_INVENTORY = 1328;

        int headstoneOffset = _inventoryOffset + FIRST_HEADSTONE_OFFSET_IN_INVENTORY +
                            ((headstoneSlot - 1) * HEADSTONE_SIZE);

        // A region that runs past the buffer end makes Array.Copy throw, and that exception
        // reaches the caller.
        Array.Copy(rootChaliceBytes, 0, _saveFileBytes, headstoneOffset, Math.Min(rootChaliceBytes.Length, HEADSTONE_SIZE));

        _mainWindow?.UpdateSaveFileInMemory(_saveFileBytes);
    }

    private async Task LoadOnlineDungeonsForCategory(DungeonCategory category)
    {
        await Task.Run(() =>
        {
            // Runs on the UI thread because it changes bound collections. Filtering again
            // afterwards keeps the current search text applied to the new contents.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                OnlineDungeons.Clear();
                foreach (var dungeon in category.Dungeons)
                {
                    OnlineDungeons.Add(dungeon);
                }
                FilterOnlineDungeons();
            });
        });
    }

    /// <summary>
    /// Empty or blank search text binds the live collection, so later additions still show.
    /// Otherwise the list shows a one-time snapshot. A search for "abc" matches a glyph such as
    /// "xABCy".
    /// </summary>
    private void FilterOnlineDungeons()
    {
        if (_onlineDungeonListBox == null) return;

        string searchText = _onlineSearchTextBox?.Text?.ToLower() ?? "";

        if (string.IsNullOrWhiteSpace(searchText))
        {
            _onlineDungeonListBox.ItemsSource = OnlineDungeons;
            return;
        }

        var filtered = OnlineDungeons.Where(d =>
            d.Glyph.ToLower().Contains(searchText) ||
            d.Desc.ToLower().Contains(searchText)).ToList();

        _onlineDungeonListBox.ItemsSource = filtered;
    }

    private void FilterLocalDungeons()
    {
        if (_localDungeonListBox == null) return;

        string searchText = _localSearchTextBox?.Text?.ToLower() ?? "";

        if (string.IsNullOrWhiteSpace(searchText))
        {
            _localDungeonListBox.ItemsSource = LocalDungeons;
            return;
        }

        // Description may be null and then counts as no match. Name and Creator are used without a
        // null check.
        var filtered = LocalDungeons.Where(d =>
            d.Name.ToLower().Contains(searchText) ||
            d.Creator.ToLower().Contains(searchText) ||
            (d.Description?.ToLower().Contains(searchText) ?? false)).ToList();

        _localDungeonListBox.ItemsSource = filtered;
    }

    private async Task RefreshLocalLists()
    {
        try
        {
            // Both collections are emptied first, and this method does not refill LocalDungeons.
            LocalLists.Clear();
            LocalDungeons.Clear();
            var lists = await LocalService.GetAvailableListsAsync();

            foreach (var list in lists)
            {
                LocalLists.Add(list);
            }

            if (LocalLists.Count > 0 && _localListSelectionComboBox != null)
            {
                _localListSelectionComboBox.SelectedIndex = 0;
            }
            else if (_localListSelectionComboBox != null)
            {
                _localListSelectionComboBox.SelectedIndex = -1;
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Error refreshing local lists: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores the categories and puts a synthetic "All Categories" entry first, then selects it.
    /// The list always has at least that entry.
    /// </summary>
    public async Task LoadOnlineData(List<DungeonCategory> categories)
    {
        await Task.Run(() =>
        {
            _availableDungeons = categories;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                OnlineCategories.Clear();
                // For example, two categories with 3 and 4 dungeons give an "All Categories" entry
                // of 7 and three combo entries in all.
                var allDungeons = categories.SelectMany(c => c.Dungeons).ToList();
                var allCategory = new DungeonCategory("All Categories", allDungeons);
                OnlineCategories.Add(allCategory);

                foreach (var category in categories)
                {
                    OnlineCategories.Add(category);
                }

                if (OnlineCategories.Count > 0 && _onlineCategoryComboBox != null)
                {
                    _onlineCategoryComboBox.SelectedIndex = 0;
                }
            });
        });
    }

    public async Task LoadLocalData()
    {
        await RefreshLocalLists();
    }

    public void LoadSaveFiles(ObservableCollection<DiscoveredSaveFile> saveFiles)
    {
        // Refills the existing collection instead of replacing it, so controls bound to it keep
        // the same instance.
        DiscoveredSaveFiles.Clear();
        foreach (var saveFile in saveFiles)
        {
            DiscoveredSaveFiles.Add(saveFile);
        }
    }

    public void SynchronizeFromMainWindow(DiscoveredSaveFile selectedSaveFile, int selectedHeadstoneIndex)
    {
        // The flag stays set for the whole update and is cleared in finally, even if an exception
        // is thrown.
        _updatingFromMainWindow = true;
        try
        {
            // Set before the save-file selection changes, so that a headstone list rebuilt during
            // the change can pick it up.
            _pendingHeadstoneIndex = selectedHeadstoneIndex;

            if (_saveFileComboBox != null)
            {
                if (selectedSaveFile != null)
                {
                    // A save file not found in the list leaves the current selection unchanged.
                    var index = DiscoveredSaveFiles.IndexOf(selectedSaveFile);
                    if (index >= 0)
                    {
                        _saveFileComboBox.SelectedIndex = index;
                    }
                }
                else
                {
                    _saveFileComboBox.SelectedIndex = -1;
                }
            }

            // If the headstone list is already filled, the index is applied directly and the
            // pending value is dropped.
            if (_headstoneComboBox != null && _headstoneComboBox.Items.Count > 0 &&
                selectedHeadstoneIndex >= 0 && selectedHeadstoneIndex < _headstoneComboBox.Items.Count)
            {
                _headstoneComboBox.SelectedIndex = selectedHeadstoneIndex;
                _pendingHeadstoneIndex = -1;
            }
        }
        finally
        {
            _updatingFromMainWindow = false;
        }
    }

    /// <summary>
    /// Shows the totals and the skipped entries in a modal dialog, and the task completes only
    /// after the dialog is closed.
    /// </summary>
    private async Task ShowSkippedDungeonsPopup(List<string> skippedDetails, int addedCount, int skippedCount, int totalCount)
    {
        Window dialog = new Window
        {
            Title = "Save Results",
            Width = 500,
            Height = 400,
            Background = Brushes.Black,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        ScrollViewer scrollViewer = new ScrollViewer();
        var textBlock = new TextBlock
        {
            Text = $"Save completed!\n\n" +
                  $"Total: {totalCount}\n" +
                  $"Added: {addedCount}\n" +
                  $"Skipped: {skippedCount}\n\n" +
                  $"Skipped Details:\n" + string.Join("\n", skippedDetails),
            Foreground = Brushes.White,
            Margin = new Avalonia.Thickness(15),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        scrollViewer.Content = textBlock;

        Button closeButton = new Button
        {
            Content = "Close",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 10, 0, 15),
            Background = Brushes.Gray,
            Foreground = Brushes.White
        };
        closeButton.Click += (s, e) => dialog.Close();

        // The star row gives the text the room left above the Close button, so it scrolls there.
        Grid panel = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(closeButton, 1);
        panel.Children.Add(scrollViewer);
        panel.Children.Add(closeButton);

        dialog.Content = panel;

        await dialog.ShowDialog(this);
    }

    private void ShowErrorMessage(string message)
    {
        // Only writes to the console, so no message appears in the window.
        Console.WriteLine($"Error: {message}");
    }

    private void ShowSuccessMessage(string message)
    {
        Console.WriteLine($"Success: {message}");
    }

    /// <summary>
    /// Opens a fixed web page through the shell so the default browser handles it. Any failure is
    /// silently ignored.
    /// </summary>
    private void NexusModsLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.nexusmods.com/bloodborne/mods/121",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
