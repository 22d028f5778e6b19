/*
 * Runs the Local tab's actions: deleting a whole list after a modal confirmation, removing one
 * dungeon from the selected list, importing a list from a JSON file, exporting the selected list
 * to JSON, and writing a selected local dungeon into a headstone slot of the loaded save bytes.
 * Each handler reads the current selection from the list combo box or the dungeon list box,
 * persists through LocalService, and after a successful change calls RefreshLocalLists so the
 * bound collections match what is stored. Every async handler catches its own exceptions and
 * reports them through ShowErrorMessage, because an exception escaping an async void handler would
 * not reach any caller. Writing to the game needs _saveFileBytes loaded and _inventoryOffset set
 * to something other than -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Diagnostics.CodeAnalysis;

namespace DorriLio.AvaloniaGUI;

public partial class DungeonManagerWindow : Window
{
    /// <summary>
    /// Does nothing when no list is selected; otherwise builds a throwaway modal window in code and
    /// deletes only after the user confirms.
    /// </summary>
    private async void LocalDeleteListButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selectedList = _localListSelectionComboBox?.SelectedItem as LocalDungeonList;
        if (selectedList != null)
        {
            try
            {
                // Create a confirmation dialog
                var confirmationDialog = new Window
                {
                    Title = "Confirm Delete",
                    Width = 400,
                    Height = 200,
                    Background = Brushes.Black,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // Both button lambdas capture this flag, and it is read only after the dialog
                // closes. Closing the dialog any other way leaves it false, so that counts as a
                // cancel.
                bool confirmed = false;

                var messageText = new TextBlock
                {
                    Text = $"Are you sure you want to delete the list '{selectedList.Name}' and all {selectedList.Dungeons.Count} dungeons in it?\n\nThis action cannot be undone.",
                    Foreground = Brushes.White,
                    Margin = new Thickness(15),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var confirmButton = new Button
                {
                    Content = "Yes, Delete",
                    Background = Brushes.Red,
                    Foreground = Brushes.White,
                    Padding = new Thickness(15, 8)
                };

                var cancelButton = new Button
                {
                    Content = "Cancel",
                    Background = Brushes.Gray,
                    Foreground = Brushes.White,
                    Padding = new Thickness(15, 8)
                };

                confirmButton.Click += (s, args) =>
                {
                    confirmed = true;
                    confirmationDialog.Close();
                };

                cancelButton.Click += (s, args) =>
                {
                    confirmed = false;
                    confirmationDialog.Close();
                };

                var buttonPanel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10,
                    Margin = new Thickness(0, 20, 0, 0)
                };

                buttonPanel.Children.Add(confirmButton);
                buttonPanel.Children.Add(cancelButton);

                var mainPanel = new StackPanel
                {
                    Children =
                    {
                        messageText,
                        buttonPanel
                    }
                };

                confirmationDialog.Content = mainPanel;

                // Awaiting ShowDialog blocks interaction with this window and resumes only once
                // the dialog has closed, so the flag holds the user's final choice by then.
                await confirmationDialog.ShowDialog(this);

                if (confirmed)
                {
                    // The list is identified by its name alone. A false result means LocalService
                    // could not delete it, which is reported separately from a thrown exception.
                    if (await LocalService.DeleteListAsync(selectedList.Name))
                    {
                        await RefreshLocalLists();
                        // The local variable still holds the deleted list object, so its name
                        // stays readable after RefreshLocalLists has rebuilt LocalLists.
                        ShowSuccessMessage($"List '{selectedList.Name}' deleted successfully!");
                    }
                    else
                    {
                        ShowErrorMessage("Failed to delete list.");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error deleting list: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Needs both a selected dungeon and a selected list, and removes the entry by list name plus
    /// dungeon name rather than by object.
    /// </summary>
    private async void LocalDeleteSelectedButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selectedDungeon = _localDungeonListBox?.SelectedItem as LocalDungeonItem;
        if (selectedDungeon != null)
        {
            var selectedList = _localListSelectionComboBox?.SelectedItem as LocalDungeonList;
            if (selectedList != null)
            {
                try
                {
                    if (await LocalService.RemoveDungeonFromListAsync(selectedList.Name, selectedDungeon.Name))
                    {
                        await RefreshLocalLists();
                        ShowSuccessMessage($"Dungeon '{selectedDungeon.Name}' deleted successfully!");
                    }
                    else
                    {
                        ShowErrorMessage("Failed to delete dungeon.");
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage("Error deleting dungeon: " + ex.Message);
                }
            }
        }
    }

    private void LocalSearchTextBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        FilterLocalDungeons();
    }

    private void LocalDungeonListBox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        UpdateLocalButtonStates();
    }

    /// <summary>
    /// Export depends only on a list being chosen. Delete-selected, use-in-game and edit each need
    /// a dungeon selected in the list box. A missing button is skipped.
    /// </summary>
    private void UpdateLocalButtonStates()
    {
        bool hasSelection = _localDungeonListBox?.SelectedItem != null;
        bool hasListSelection = _localListSelectionComboBox?.SelectedItem != null;

        if (_localDeleteSelectedButton != null)
            _localDeleteSelectedButton.IsEnabled = hasSelection;
        
        if (_localExportButton != null)
            _localExportButton.IsEnabled = hasListSelection;
            
        if (_localUseInGameButton != null)
            _localUseInGameButton.IsEnabled = hasSelection;
            
        if (_localEditButton != null)
            _localEditButton.IsEnabled = hasSelection;
    }

    /// <summary>
    /// DefaultJsonTypeInfoResolver serializes through reflection, which trimming can break, so this
    /// suppresses the analyzer warning for the import handler.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "JSON serialization is needed for this functionality")]
    private async void LocalImportFileButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // The null-forgiving operator relies on the window being attached to a TopLevel, which
            // holds while it is shown and a button can be clicked.
            var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Dungeon List",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Dungeon List Files") { Patterns = new[] { "*.json" } }
                },
                AllowMultiple = false
            });

            // Cancelling the picker returns an empty list, so nothing is read or changed.
            if (files.Count > 0)
            {
                var file = files[0];
                using var stream = await file.OpenReadAsync();
                using var reader = new StreamReader(stream);
                string json = await reader.ReadToEndAsync();

                // The file is parsed as a loose JsonElement. The GetProperty lookups below match
                // names exactly, so the file must use the casing ListName, Dungeons, Name,
                // Description, Creator, CreatedDate and HexBytes that the export writes.
                var importData = JsonSerializer.Deserialize<JsonElement>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    TypeInfoResolver = new DefaultJsonTypeInfoResolver()
                });
                
                // A missing ListName or Dungeons property throws, and the outer catch reports it.
                // A JSON null ListName falls back to "Imported List".
                var listName = importData.GetProperty("ListName").GetString() ?? "Imported List";
                var dungeonsArray = importData.GetProperty("Dungeons");

                // Check if list name already exists, modify if needed
                var lists = await LocalService.GetAvailableListsAsync();
                // The name clash check ignores case. For example, importing "Caves" while "caves"
                // exists renames the import to something like "Caves (Imported 14:05:09)". The new
                // name is not checked again.
                if (lists.Any(l => l.Name.Equals(listName, StringComparison.OrdinalIgnoreCase)))
                {
                    listName = listName + " (Imported " + DateTime.Now.ToString("HH:mm:ss") + ")";
                }

                // Create new list
                var newList = new LocalDungeonList
                {
                    Name = listName,
                    Dungeons = new List<LocalDungeonItem>()
                };

                // Add all dungeons
                foreach (var dungeonElement in dungeonsArray.EnumerateArray())
                {
                    // Every entry must carry all five properties. CreatedDate must be a date
                    // string that GetDateTime can parse, and HexBytes must be a JSON string array.
                    // Any failure aborts the whole import before anything is saved.
                    var dungeon = new LocalDungeonItem
                    {
                        Name = dungeonElement.GetProperty("Name").GetString() ?? "Unknown",
                        Description = dungeonElement.GetProperty("Description").GetString() ?? "",
                        Creator = dungeonElement.GetProperty("Creator").GetString() ?? "Unknown",
                        CreatedDate = dungeonElement.GetProperty("CreatedDate").GetDateTime(),
                        HexBytes = JsonSerializer.Deserialize<List<string>>(
                            dungeonElement.GetProperty("HexBytes").GetRawText(), 
                            new JsonSerializerOptions { TypeInfoResolver = new DefaultJsonTypeInfoResolver() }) ?? new List<string>()
                    };
                    // Entries go into an in-memory list that is stored in one SaveListAsync call
                    // below.
                    newList.Dungeons.Add(dungeon);
                }

                // Save the list
                if (await LocalService.SaveListAsync(newList))
                {
                    // RefreshLocalLists rebuilds LocalLists, so the imported list has to be looked
                    // up after it returns.
                    await RefreshLocalLists();
                    
                    // Auto-select the imported list
                    if (_localListSelectionComboBox != null)
                    {
                        // The lookup matches the exact final name, including any time suffix added
                        // above.
                        var importedList = LocalLists.FirstOrDefault(l => l.Name == listName);
                        if (importedList != null)
                        {
                            _localListSelectionComboBox.SelectedItem = importedList;
                        }
                    }
                    
                    ShowSuccessMessage($"Successfully imported list '{listName}' with {newList.Dungeons.Count} dungeons!");
                }
                else
                {
                    ShowErrorMessage("Failed to save imported list.");
                }
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage("Error importing list: " + ex.Message);
        }
    }

    /// <summary>
    /// Suppresses the same trimming warning for the reflection-based serialization used by the
    /// export.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "JSON serialization is needed for this functionality")]
    private async void LocalExportButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selectedList = _localListSelectionComboBox?.SelectedItem as LocalDungeonList;
        if (selectedList != null)
        {
            try
            {
                var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;

                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Export Dungeon List",
                    SuggestedFileName = $"{selectedList.Name}.json",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("Dungeon List Files") { Patterns = new[] { "*.json" } }
                    }
                });

                // A null file means the user cancelled the save dialog.
                if (file != null)
                {
                    // ListName and Dungeons are the two fields the import reads back. ExportDate,
                    // ExportedOn and DungeonCount are written but ignored on import.
                    var exportData = new
                    {
                        ExportDate = "1.0",
                        ExportedOn = DateTime.Now,
                        ListName = selectedList.Name,
                        DungeonCount = selectedList.Dungeons.Count,
                        Dungeons = selectedList.Dungeons
                    };

                    // System.Text.Json writes DateTime values as ISO 8601 strings, which
                    // GetDateTime accepts when the file is imported again.
                    string json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions 
                    { 
                        WriteIndented = true, 
                        TypeInfoResolver = new DefaultJsonTypeInfoResolver() 
                    });
                    
                    // The using declarations dispose the writer before the stream at the end of
                    // this block, and disposing the writer flushes its buffered text into the
                    // file.
                    using var stream = await file.OpenWriteAsync();
                    using var writer = new StreamWriter(stream);
                    await writer.WriteAsync(json);
                    
                    ShowSuccessMessage($"List '{selectedList.Name}' with {selectedList.Dungeons.Count} dungeons exported successfully!");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error exporting list: " + ex.Message);
            }
        }
        else
        {
            ShowErrorMessage("Please select a list to export.");
        }
    }

    /// <summary>
    /// Converts the selected local dungeon with ToDungeonInfo and then takes the same path as the
    /// online import into the in-memory save bytes.
    /// </summary>
    private void LocalUseInGameButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selectedDungeon = _localDungeonListBox?.SelectedItem as LocalDungeonItem;
        if (selectedDungeon != null)
        {
            // -1 is the sentinel for no inventory located, so an import is refused until a save
            // file has been processed.
            if (_saveFileBytes == null || _inventoryOffset == -1)
            {
                ShowErrorMessage("Please select a save file first.");
                return;
            }

            // The zero-based index becomes a 1-based slot. For example, index 2 gives slot 3. Any
            // index outside 0–5 produces a slot outside 1–6 and is rejected.
            int headstoneSlot = GetSelectedHeadstoneZeroBasedIndex() + 1;
            if (headstoneSlot < 1 || headstoneSlot > 6)
            {
                ShowErrorMessage("Please select a valid headstone slot.");
                return;
            }

            try
            {
                // Convert LocalDungeonItem to DungeonInfo for spawning
                DungeonInfo dungeonInfo = selectedDungeon.ToDungeonInfo();

                // On success the same _saveFileBytes array is passed to the main window. Nothing
                // is written to disk until the user saves there, as the message reminds them.
                if (OnlineDungeonImporter.ImportDungeon(_saveFileBytes, _inventoryOffset, headstoneSlot, dungeonInfo))
                {
                    _mainWindow?.UpdateSaveFileInMemory(_saveFileBytes);
                    ShowSuccessMessage($"Local dungeon '{selectedDungeon.Name}' imported to headstone slot {headstoneSlot}.\nRemember to Save Changes in the main window!");
                }
                else
                {
                    ShowErrorMessage("Failed to import local dungeon.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error importing local dungeon: " + ex.Message);
            }
        }
    }
}
