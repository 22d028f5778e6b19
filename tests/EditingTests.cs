/*
 * Drives the main window headlessly to edit the selected headstone. Each edit is checked through
 * the values shown in the property rows, the status line, the clipboard and the save file on disk.
 * Edits change the loaded buffer and enable Save Changes and Revert Changes; only saving writes
 * the file. Closing the window or switching saves while edits are pending asks first. RowButton
 * reaches the COPY and EDIT buttons of each property by walking the layout of the two property
 * pages.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// Editing a headstone in the main window, saving, reverting and closing.
/// </summary>
public class EditingTests : AppTest
{
    /// <summary>
    /// The COPY or EDIT button in the ADVANCED tab's row of this property.
    /// </summary>
    private static Button RowButton(MainWindow window, string property, string caption)
    {
        // Each page's content is a StackPanel whose children are Borders, each wrapping one row's
        // Grid. A layout of any other shape makes these casts throw.
        var rows = new[] { "PropertiesPage1", "PropertiesPage2" }
            .SelectMany(page => ((StackPanel)Find<ScrollViewer>(window, page).Content!).Children)
            .Select(row => (Grid)((Border)row).Child!);
        // The row is the grid holding a TextBlock with exactly the property's caption. Single
        // fails if there are none or several.
        var grid = rows.Single(g => g.Children.OfType<TextBlock>().Any(t => t.Text == property));
        return grid.Children.OfType<Button>().Single(b => b.Content as string == caption);
    }

    [AvaloniaFact]
    public async Task Apply_rites_writes_the_chosen_presets_into_the_four_slots()
    {
        var window = await StartAsync(0);
        // Apply stays disabled until a preset is chosen.
        Assert.False(Find<Button>(window, "ApplyRitesButton").IsEnabled);
        Find<ComboBox>(window, "RiteSlot3ComboBox").SelectedIndex = 3;
        Find<ComboBox>(window, "RiteSlot1ComboBox").SelectedIndex = 0;
        Click(window, "ApplyRitesButton");

        // Chosen slots take their preset. Here the last byte equals the preset index, so 0 gives
        // 00 and 3 gives 03. Slot 2 had no choice, and Rite 2 keeps its value from the starting
        // save.
        Assert.Equal("00 00 00 00 00 00 00 00", Value(window, "Rite 1"));
        Assert.Equal("00 00 00 00 00 00 00 02", Value(window, "Rite 2"));
        Assert.Equal("00 00 00 00 00 00 00 03", Value(window, "Rite 3"));
        Assert.True(Find<Button>(window, "SaveChangesButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task Apply_status_writes_the_fourth_layer_and_the_dungeons_poison_byte()
    {
        var window = await StartAsync(0);
        Find<ComboBox>(window, "FourthLayerStatusComboBox").SelectedIndex = 0;
        Find<ComboBox>(window, "PoisonStatusComboBox").SelectedIndex = 0;
        Click(window, "ApplyStatusButton");
        // The same index writes different bytes for different dungeons. On headstone 0, index 0
        // gives 00 and 0C.
        Assert.Equal(("00", "0C"), (Value(window, "Fourth Layer"), Value(window, "Pendulum")));

        // Hintertomb3: open is 0x11 and poison on 0x0A.
        Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex = 1;
        Find<ComboBox>(window, "FourthLayerStatusComboBox").SelectedIndex = 1;
        Find<ComboBox>(window, "PoisonStatusComboBox").SelectedIndex = 1;
        Click(window, "ApplyStatusButton");
        Assert.Equal(("11", "0A"), (Value(window, "Fourth Layer"), Value(window, "Pendulum")));
    }

    [AvaloniaFact]
    public async Task Edit_writes_the_value_applied_in_the_dialog_and_a_refused_or_cancelled_dialog_writes_nothing()
    {
        var window = await StartAsync(0);
        Click(RowButton(window, "Map Hex", "EDIT"));
        var dialog = (HexEditDialog)window.OwnedWindows.Single();
        // Lowercase input with spaces is accepted and shown back as uppercase, space-separated
        // pairs.
        Type(Find<TextBox>(dialog, "HexInputTextBox"), "aa bb cc dd");
        Click(dialog, "ApplyButton");
        await WaitUntil(() => Value(window, "Map Hex") == "AA BB CC DD");

        Click(RowButton(window, "Map Hex", "EDIT"));
        dialog = (HexEditDialog)window.OwnedWindows.Single();
        Type(Find<TextBox>(dialog, "HexInputTextBox"), "AABBCCZZ");
        // A non-hex pair disables Apply, which leaves only Cancel, and the earlier value stays in
        // place.
        Assert.False(Find<Button>(dialog, "ApplyButton").IsEnabled);
        Click(dialog, "CancelButton");
        await WaitUntil(() => Status(window).Contains("Edit cancelled"));
        Assert.Equal("AA BB CC DD", Value(window, "Map Hex"));
    }

    [AvaloniaFact]
    public async Task Pasted_hex_overwrites_the_start_of_the_headstone_after_confirmation_and_too_long_a_paste_is_refused()
    {
        var window = await StartAsync(0);
        var paste = Find<TextBox>(window, "SharedHexPasteTextBox");
        // 126 bytes is one past the 125-byte headstone, so the paste is refused before any
        // confirmation.
        paste.Text = string.Join(" ", Enumerable.Repeat("11", 126));
        Click(window, "SharedApplyHexButton");
        await WaitUntil(() => Status(window).Contains("exceeds maximum headstone size"), 1000);

        // The newline separates bytes just as a space does, giving three bytes that overwrite the
        // start of Map Hex once Apply is confirmed.
        paste.Text = "AA BB\nCC";
        Click(window, "SharedApplyHexButton");
        await ClickInDialogAsync(window, "Apply");
        await WaitUntil(() => Value(window, "Map Hex") == "AA BB CC 00");
    }

    [AvaloniaFact]
    public async Task Copy_puts_the_headstone_and_a_row_on_the_clipboard()
    {
        var window = await StartAsync(0);
        var clipboard = window.Clipboard!;
        Click(window, "CopyHeadstoneBytesButton");
        await WaitUntil(() => Status(window).Contains("Copied 125 bytes"));
        // The whole headstone is copied as uppercase hex with no separators, the form
        // Convert.ToHexString produces.
        Assert.Equal(System.Convert.ToHexString(SaveFormat.Save(), SaveFormat.HeadstoneOffset(0), 125), await clipboard.GetTextAsync());

        Click(RowButton(window, "Dungeon ID", "COPY"));
        await WaitUntil(() => Status(window).Contains("Copied 4 bytes"));
        // A row copy takes only that property's four bytes, without the spaces shown in the row.
        Assert.Equal("01050000", await clipboard.GetTextAsync());
    }

    [AvaloniaFact]
    public async Task Delete_empties_the_headstone_only_after_confirmation()
    {
        var window = await StartAsync(0);
        Click(window, "EmptyHeadstoneButton");
        // Cancelling leaves the dungeon ID as it was loaded.
        await ClickInDialogAsync(window, "Cancel");
        await WaitUntil(() => Status(window).Contains("cancelled"));
        Assert.Equal("01 05 00 00", Value(window, "Dungeon ID"));

        Click(window, "EmptyHeadstoneButton");
        await ClickInDialogAsync(window, "Delete");
        await WaitUntil(() => Status(window).Contains("emptied"));
        // After Delete, every property editor's value consists only of 00 pairs.
        Assert.All(window.HeadstonePropertyEditors, p => Assert.Matches("^(00 ?)+$", p.CurrentValueHex));
    }

    [AvaloniaFact]
    public async Task Save_writes_the_buffer_to_the_file_with_an_auto_backup_when_enabled()
    {
        // With AutoBackupEnabled set, Save writes one backup before saving.
        WriteSettings(new AppSettings { LastShadPS4FolderPath = ShadPS4, AutoBackupEnabled = true });
        var window = await StartAsync(0);
        Find<ComboBox>(window, "RiteSlot4ComboBox").SelectedIndex = 4;
        Click(window, "ApplyRitesButton");
        Click(window, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(window, "SaveChangesButton").IsEnabled);

        // Byte 0x54 + 7 of the first headstone in the file holds the 04 from slot 4, index 4, the
        // same byte the closing test reads.
        Assert.Equal(0x04, HeadstoneInFile(Save0, 0)[0x54 + 7]);
        Assert.False(Find<Button>(window, "RevertChangesButton").IsEnabled);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(Documents, "Backups"), "*.bak"));
        Assert.Contains("userdata0000_auto_save_", backup);
        // The backup equals the starting save, so it was taken before the write.
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(backup));
    }

    [AvaloniaFact]
    public async Task Discard_rereads_the_file_and_drops_the_edits()
    {
        var window = await StartAsync(0);
        Click(window, "EmptyHeadstoneButton");
        await ClickInDialogAsync(window, "Delete");
        await WaitUntil(() => Find<Button>(window, "RevertChangesButton").IsEnabled);

        // Revert rereads the file: the emptied headstone gets its ID back and nothing is left to
        // save.
        Click(window, "RevertChangesButton");
        await WaitUntil(() => Value(window, "Dungeon ID") == "01 05 00 00");
        Assert.False(Find<Button>(window, "SaveChangesButton").IsEnabled);
    }

    /// <summary>
    /// Save and Close writes the file and then closes the window. Close Without Saving closes
    /// without writing, and Cancel keeps the window open with the file unchanged.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Save and Close", true, true)]
    [InlineData("Close Without Saving", true, false)]
    [InlineData("Cancel", false, false)]
    public async Task Closing_with_unsaved_edits_asks_first(string choice, bool closes, bool saves)
    {
        var window = await StartAsync(0);
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        Find<ComboBox>(window, "RiteSlot4ComboBox").SelectedIndex = 4;
        Click(window, "ApplyRitesButton");

        Click(window, "TopCloseButton");
        await ClickInDialogAsync(window, choice);
        await WaitUntil(() => window.OwnedWindows.Count == 0);
        // The short pause lets a close that follows the dialog finish before closed is read.
        await Task.Delay(50);
        Assert.Equal(closes, closed);
        Assert.Equal(saves ? 0x04 : 0x00, HeadstoneInFile(Save0, 0)[0x54 + 7]);
    }

    [AvaloniaFact]
    public async Task Cancelling_the_unsaved_changes_prompt_keeps_the_save_and_asks_once()
    {
        var window = await StartAsync(0);
        Find<ComboBox>(window, "RiteSlot4ComboBox").SelectedIndex = 4;
        Click(window, "ApplyRitesButton");

        var saves = Find<ComboBox>(window, "DiscoveredSaveFilesComboBox");
        // Switching saves while an edit is unsaved raises the prompt.
        saves.SelectedIndex = 1;
        await ClickInDialogAsync(window, "Cancel");
        await WaitUntil(() => window.OwnedWindows.Count == 0);
        // After the pause no second prompt has opened. The selection is back on the first save,
        // and the edit remains.
        await Task.Delay(100);
        Assert.Empty(window.OwnedWindows);
        Assert.Equal(0, saves.SelectedIndex);
        Assert.Equal("00 00 00 00 00 00 00 04", Value(window, "Rite 4"));
    }

    [AvaloniaFact]
    public async Task Settings_opens_over_the_main_window()
    {
        var window = await StartAsync(null);
        // Settings is the single window owned by the main window, and it opens even though the
        // main window was started with null.
        Click(window, "SettingsButton");
        Assert.IsType<SettingsWindow>(Assert.Single(window.OwnedWindows));
    }

    [AvaloniaFact]
    public async Task Edits_without_a_headstone_are_refused()
    {
        var window = await StartAsync(null);
        Click(window, "CopyHeadstoneBytesButton");
        // Without a headstone, Copy reports that error and Paste reports the unloaded save. Both
        // messages are checked straight after each click, without a wait.
        Assert.Equal("Status: Error: No headstone selected.", Status(window));
        Find<TextBox>(window, "SharedHexPasteTextBox").Text = "AA";
        Click(window, "SharedApplyHexButton");
        Assert.Equal("Status: Error: Save file not loaded.", Status(window));
    }
}
