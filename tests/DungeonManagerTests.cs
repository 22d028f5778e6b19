/*
 * Drives the Dungeon Manager through a headless Avalonia main window and checks the results in the
 * save files, the local list store, the console and the main window's displayed values. Helpers
 * open the manager from the main window, then pick an online category or a local list and wait for
 * it to fill, so tests read items only after those waits. Each test sends Console.Out to a private
 * writer, because the manager reports its successes and errors there, and puts the old writer back
 * on disposal. The last test calls OnlineDungeonImporter.ImportDungeon directly, without any
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// The Dungeon Manager as the main window opens it: following the main window's save and
/// headstone, applying online and local dungeons, and managing the local lists.
/// </summary>
public class DungeonManagerTests : AppTest, IDisposable
{
    // The manager reports only on the console.
    private readonly StringWriter _console = new();
    /// <summary>
    /// Kept so Dispose can restore the writer that was active before the constructor replaced it.
    /// xUnit builds a fresh instance for each test, so each test reads only its own console output.
    /// </summary>
    private readonly TextWriter _originalConsole = Console.Out;

    public DungeonManagerTests() => Console.SetOut(_console);

    public void Dispose() => Console.SetOut(_originalConsole);

    /// <summary>
    /// Formats each byte as two uppercase hex digits, the per-byte string form that ImportDungeon
    /// parses back with Convert.ToByte(..., 16).
    /// </summary>
    private static List<string> Hex(byte[] bytes) => bytes.Select(b => b.ToString("X2")).ToList();

    /// <summary>
    /// The description built from the name and the fixed creation date let the edit test check that
    /// Description changes while CreatedDate survives a save.
    /// </summary>
    private static LocalDungeonItem Dungeon(string name, string dungeonId) => new()
    {
        Name = name, Description = "about " + name, Creator = "tester",
        CreatedDate = new DateTime(2019, 5, 6, 7, 8, 0), HexBytes = Hex(SaveFormat.Headstone(dungeonId, 0x00, 0x00))
    };

    /// <summary>
    /// Local lists "Caves" (Alpha = Isz2, Beta = Hintertomb5) and "Woods" (Gamma = Loran1).
    /// </summary>
    private static async Task WriteLocalListsAsync()
    {
        // Caves holds two dungeons in the order Alpha, Beta. The edit and export tests compare
        // against that order.
        await LocalService.SaveListAsync(new LocalDungeonList { Name = "Caves", Dungeons = { Dungeon("Alpha", "04020000"), Dungeon("Beta", "02050000") } });
        await LocalService.SaveListAsync(new LocalDungeonList { Name = "Woods", Dungeons = { Dungeon("Gamma", "03010000") } });
    }

    /// <summary>
    /// Returns only after the manager has a headstone selected and the online list has items, so
    /// callers can select or apply at once.
    /// </summary>
    private static async Task<DungeonManagerWindow> OpenManagerAsync(MainWindow window)
    {
        Click(window, "ImportOnlineDungeonButton");
        DungeonManagerWindow? manager = null;
        // The lambda assigns the found window to the captured variable, so the wait ends holding
        // the single manager owned by the main window.
        await WaitUntil(() => (manager = window.OwnedWindows.OfType<DungeonManagerWindow>().SingleOrDefault()) != null);
        await WaitUntil(() => Find<ComboBox>(manager!, "HeadstoneComboBox").SelectedIndex >= 0 && Find<ListBox>(manager!, "OnlineDungeonListBox").ItemCount > 0);
        return manager!;
    }

    /// <summary>
    /// Selects the category by name and waits for exactly count items, which also checks the
    /// category's size.
    /// </summary>
    private static async Task<ListBox> ShowCategoryAsync(DungeonManagerWindow manager, string category, int count)
    {
        var categories = Find<ComboBox>(manager, "OnlineCategoryComboBox");
        categories.SelectedItem = categories.Items.OfType<DungeonCategory>().Single(c => c.Name == category);
        var list = Find<ListBox>(manager, "OnlineDungeonListBox");
        await WaitUntil(() => list.ItemCount == count);
        return list;
    }

    private static async Task<ListBox> ShowLocalListAsync(DungeonManagerWindow manager, string name)
    {
        // Index 1 is the local tab.
        Find<TabControl>(manager, "DungeonManagerTabControl").SelectedIndex = 1;
        var lists = Find<ComboBox>(manager, "LocalListSelectionComboBox");
        // The list must be present in LocalLists before it can be selected from there.
        await WaitUntil(() => manager.LocalLists.Any(l => l.Name == name));
        lists.SelectedItem = manager.LocalLists.Single(l => l.Name == name);
        var dungeons = Find<ListBox>(manager, "LocalDungeonListBox");
        // The wait compares against the list's full dungeon count, so it only succeeds while no
        // search text filters the box. The edit test clears its search before calling this again.
        await WaitUntil(() => dungeons.ItemCount == manager.LocalLists.Single(l => l.Name == name).Dungeons.Count);
        return dungeons;
    }

    /// <summary>
    /// Single throws unless exactly one item matches, so a wrong or duplicated name fails the test
    /// here.
    /// </summary>
    private static void Select<T>(ListBox list, Func<T, bool> which) => list.SelectedItem = list.Items.OfType<T>().Single(which);

    [AvaloniaFact]
    public async Task The_manager_shows_the_main_windows_save_and_headstone_and_its_own_choice_moves_the_main_window()
    {
        var window = await StartAsync(0);
        var mainSaves = Find<ComboBox>(window, "DiscoveredSaveFilesComboBox");
        var mainHeadstones = Find<ComboBox>(window, "HeadstoneSelectionComboBox");
        // The main window picks headstone index 2 before the manager exists, so the manager has to
        // take that choice up when it opens.
        mainHeadstones.SelectedIndex = 2;
        var manager = await OpenManagerAsync(window);
        var saves = Find<ComboBox>(manager, "SaveFileComboBox");
        var headstones = Find<ComboBox>(manager, "HeadstoneComboBox");
        await WaitUntil(() => headstones.SelectedIndex == 2);
        Assert.Equal(0, saves.SelectedIndex);

        // A change made in the manager has to flow back: the main window moves to index 4 and
        // shows that headstone's dungeon ID.
        headstones.SelectedIndex = 4;
        await WaitUntil(() => mainHeadstones.SelectedIndex == 4);
        Assert.Equal("01 01 00 00", Value(window, "Dungeon ID"));

        // Cleared so that the wait below matches only the load caused by switching to the second
        // save.
        StatusHistory.Clear();
        saves.SelectedIndex = 1;
        await WaitUntil(() => mainSaves.SelectedIndex == 1 && StatusHistory.Any(s => s.Contains("Loaded data for Headstone")));
        // Both windows must still name the same headstone, the one Apply writes to.
        Assert.Equal(headstones.SelectedIndex, mainHeadstones.SelectedIndex);
    }

    [AvaloniaFact]
    public async Task Apply_of_a_searched_online_dungeon_joins_the_main_windows_unsaved_edits_and_save_changes_writes_both()
    {
        var window = await StartAsync(0);
        Find<ComboBox>(window, "RiteSlot1ComboBox").SelectedIndex = 0;
        Click(window, "ApplyRitesButton");
        var edited = SaveFormat.Save();
        // The expected file is the starting save plus this one byte for the rite edit, and later
        // the applied dungeon. The final comparison therefore shows that both unsaved edits
        // reached the file together.
        edited[SaveFormat.HeadstoneOffset(0) + 0x3C + 7] = 0;
        var manager = await OpenManagerAsync(window);
        var list = await ShowCategoryAsync(manager, "Equipment", 2);
        // The search matches the glyph regardless of case: "SD5R" narrows the two Equipment
        // dungeons to the one whose glyph is sd5r1ty8.
        Type(Find<TextBox>(manager, "OnlineSearchTextBox"), "SD5R");
        var found = Assert.Single(Assert.IsAssignableFrom<IEnumerable<DungeonInfo>>(list.ItemsSource));
        Assert.Equal("sd5r1ty8", found.Glyph);

        list.SelectedItem = found;
        Find<ComboBox>(manager, "HeadstoneComboBox").SelectedIndex = 1;
        await WaitUntil(() => Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex == 1);
        Click(manager, "OnlineImportToGameButton");
        await WaitUntil(() => Value(window, "Dungeon ID") == "03 04 00 00");
        // Apply changes only the in-memory buffer. The file on disk still equals the starting save
        // until Save Changes is clicked.
        Assert.Equal(File.ReadAllBytes(Save0), SaveFormat.Save());

        manager.Close();
        Click(window, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(window, "SaveChangesButton").IsEnabled);
        // Joining the dungeon's hex strings and decoding them gives its 125 bytes, which are laid
        // into the expected copy at the headstone behind combo index 1.
        Convert.FromHexString(string.Concat(found.Bytes)).CopyTo(edited, SaveFormat.HeadstoneOffset(1));
        Assert.Equal(edited, File.ReadAllBytes(Save0));
    }

    [AvaloniaFact]
    public async Task Save_selected_keeps_one_online_dungeon_and_save_list_a_category_skipping_duplicates_the_second_time()
    {
        var manager = await OpenManagerAsync(await StartAsync(0));
        var list = await ShowCategoryAsync(manager, "Testing", 1);
        list.SelectedIndex = 0;
        Click(manager, "OnlineSaveToLocalButton");
        // Saving one selected dungeon creates the list named Local Dungeons, with the glyph stored
        // as Name and Online as Creator.
        await WaitUntil(() => manager.LocalLists.Any(l => l.Name == "Local Dungeons"));
        var saved = Assert.Single((await LocalService.LoadListAsync("Local Dungeons"))!.Dungeons);
        Assert.Equal(("sg4l9oe2", "Online"), (saved.Name, saved.Creator));
        Assert.Equal(((DungeonInfo)list.SelectedItem!).Bytes, saved.HexBytes);

        await ShowCategoryAsync(manager, "Farming", 2);
        var saveList = Find<Button>(manager, "SaveAllOnlineDungeonsButton");
        Click(saveList);
        // The wait also needs the button to be enabled again, so the save-all run has finished
        // before the stored list is read.
        await WaitUntil(() => saveList.IsEnabled && manager.LocalLists.Any(l => l.Name == "Community Dungeons"));
        Assert.Equal(new[] { "sa7k2qm4", "sb3n8xw1" }, (await LocalService.LoadListAsync("Community Dungeons"))!.Dungeons.Select(d => d.Name));

        // A second save of the same category adds nothing. The manager opens a report dialog
        // counting 0 added and 2 skipped, and the stored list keeps two entries.
        Click(saveList);
        await WaitUntil(() => manager.OwnedWindows.Count == 1);
        await WaitUntil(() => manager.OwnedWindows[0].GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Added: 0\nSkipped: 2") == true));
        await ClickInDialogAsync(manager, "Close");
        await WaitUntil(() => manager.OwnedWindows.Count == 0 && saveList.IsEnabled);
        Assert.Equal(2, (await LocalService.LoadListAsync("Community Dungeons"))!.Dungeons.Count);
    }

    [AvaloniaFact]
    public async Task Local_lists_are_searched_edited_and_deleted_dungeon_by_dungeon_or_whole()
    {
        await WriteLocalListsAsync();
        var manager = await OpenManagerAsync(await StartAsync(0));
        var dungeons = await ShowLocalListAsync(manager, "Caves");
        // "BET" matches "Beta" regardless of case and leaves one visible item, which index 0 then
        // selects.
        Type(Find<TextBox>(manager, "LocalSearchTextBox"), "BET");
        Assert.Equal("Beta", Assert.Single(dungeons.Items.OfType<LocalDungeonItem>()).Name);

        dungeons.SelectedIndex = 0;
        Click(manager, "LocalEditButton");
        await WaitUntil(() => manager.OwnedWindows.Count == 1);
        var boxes = manager.OwnedWindows[0].GetVisualDescendants().OfType<TextBox>().ToList();
        // Text boxes are found by their current text, so each must hold a distinct value: the name
        // and the description set by the Dungeon helper.
        boxes.Single(b => b.Text == "Beta").Text = "Beta Prime";
        boxes.Single(b => b.Text == "about Beta").Text = "renamed";
        await ClickInDialogAsync(manager, "Save Changes");
        await WaitUntil(() => _console.ToString().Contains("Dungeon 'Beta Prime' updated successfully"));
        var caves = (await LocalService.LoadListAsync("Caves"))!.Dungeons;
        Assert.Equal(new[] { "Alpha", "Beta Prime" }, caves.Select(d => d.Name));
        // Editing keeps the dungeon in its place in the list and keeps its creation date while the
        // description changes.
        Assert.Equal(("renamed", new DateTime(2019, 5, 6, 7, 8, 0)), (caves[1].Description, caves[1].CreatedDate));

        // Clearing the search first lets the count wait in ShowLocalListAsync succeed.
        Type(Find<TextBox>(manager, "LocalSearchTextBox"), "");
        Select<LocalDungeonItem>(await ShowLocalListAsync(manager, "Caves"), d => d.Name == "Alpha");
        Click(manager, "LocalDeleteSelectedButton");
        await WaitUntil(() => _console.ToString().Contains("Dungeon 'Alpha' deleted successfully"));
        Assert.Equal("Beta Prime", Assert.Single((await LocalService.LoadListAsync("Caves"))!.Dungeons).Name);

        await ShowLocalListAsync(manager, "Woods");
        Click(manager, "LocalDeleteListButton");
        // Deleting a whole list goes through a confirm dialog. Afterwards LoadListAsync returns
        // null for it, and the manager holds only Caves.
        await ClickInDialogAsync(manager, "Yes, Delete");
        await WaitUntil(() => _console.ToString().Contains("List 'Woods' deleted successfully"));
        Assert.Null(await LocalService.LoadListAsync("Woods"));
        Assert.Equal("Caves", Assert.Single(manager.LocalLists).Name);
    }

    [AvaloniaFact]
    public async Task An_exported_list_file_imports_as_a_new_list()
    {
        await WriteLocalListsAsync();
        var manager = await OpenManagerAsync(await StartAsync(0));
        await ShowLocalListAsync(manager, "Caves");
        string file = Path.Combine(Home, "caves.json");
        // One queued path is used for each file-dialog click, so the same file serves the export
        // here and the import below.
        TestFiles.NextPicks.Enqueue(file);
        Click(manager, "LocalExportButton");
        await WaitUntil(() => _console.ToString().Contains("exported successfully"));
        var exported = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal("Caves", exported.GetProperty("ListName").GetString());
        Assert.Equal(new[] { "Alpha", "Beta" }, exported.GetProperty("Dungeons").EnumerateArray().Select(d => d.GetProperty("Name").GetString()));

        TestFiles.NextPicks.Enqueue(file);
        Click(manager, "LocalImportFileButton");
        await WaitUntil(() => _console.ToString().Contains("Successfully imported list"));
        var imported = (LocalDungeonList)Find<ComboBox>(manager, "LocalListSelectionComboBox").SelectedItem!;
        // The import leaves Caves alone and adds a new list, whose name starts with "Caves
        // (Imported ", and selects it.
        Assert.StartsWith("Caves (Imported ", imported.Name);
        var original = (await LocalService.LoadListAsync("Caves"))!.Dungeons;
        // Only name, description and joined bytes are compared, in order. Creator and date are not
        // checked.
        Assert.Equal(original.Select(d => (d.Name, d.Description, string.Concat(d.HexBytes))), imported.Dungeons.Select(d => (d.Name, d.Description, string.Concat(d.HexBytes))));
    }

    [AvaloniaFact]
    public async Task Apply_of_a_local_dungeon_puts_its_bytes_into_the_main_windows_headstone()
    {
        await WriteLocalListsAsync();
        var window = await StartAsync(0);
        var manager = await OpenManagerAsync(window);
        Select<LocalDungeonItem>(await ShowLocalListAsync(manager, "Caves"), d => d.Name == "Alpha");
        // The wait makes sure both windows name index 3 before Apply is clicked.
        Find<ComboBox>(manager, "HeadstoneComboBox").SelectedIndex = 3;
        await WaitUntil(() => Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex == 3);

        Click(manager, "LocalUseInGameButton");
        // The headstone now shows Alpha's ID. The enabled Save Changes button shows that the
        // change is pending and not yet written.
        await WaitUntil(() => Value(window, "Dungeon ID") == "04 02 00 00");
        Assert.True(Find<Button>(window, "SaveChangesButton").IsEnabled);
        Assert.Equal("00 00 00 00 00 00 00 00", Value(window, "Rite 4"));
    }

    [AvaloniaFact]
    public async Task Apply_without_a_headstone_or_a_readable_save_is_reported_and_changes_nothing()
    {
        // Overwriting the second save with zeros of the same length leaves it with no inventory
        // offset to find.
        File.WriteAllBytes(Save1, new byte[SaveFormat.Save().Length]);
        var window = await StartAsync(0);
        var manager = await OpenManagerAsync(window);
        Find<ListBox>(manager, "OnlineDungeonListBox").SelectedIndex = 0;
        // With no headstone selected, Apply reports the slot error. The assert follows the click
        // without any wait, so the message has to be written during the click.
        Find<ComboBox>(manager, "HeadstoneComboBox").SelectedIndex = -1;
        Click(manager, "OnlineImportToGameButton");
        Assert.Contains("Error: Please select a valid headstone slot.", _console.ToString());

        // Switching to the unreadable save leaves the manager without a save, so the next Apply
        // fails with the save-file error instead.
        Find<ComboBox>(manager, "SaveFileComboBox").SelectedIndex = 1;
        await WaitUntil(() => _console.ToString().Contains("Could not find inventory offset"));
        Click(manager, "OnlineImportToGameButton");
        Assert.Contains("Error: Please select a save file first.", _console.ToString());
        // Neither failed Apply marks the main window as changed, writes the first save, or records
        // a Dungeon applied status.
        Assert.False(Find<Button>(window, "SaveChangesButton").IsEnabled);
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(Save0));
        Assert.DoesNotContain(StatusHistory, s => s.Contains("Dungeon applied"));
    }

    /// <summary>
    /// A plain Fact, since ImportDungeon works on byte arrays and needs no window.
    /// </summary>
    [Fact]
    public void ImportDungeon_refuses_a_slot_outside_1_to_6_bytes_that_are_not_125_hex_values_and_a_short_buffer()
    {
        var dungeon = Enumerable.Repeat("AB", 125).ToList();
        // end is where the sixth headstone stops: InventoryOffset + 88328 + 5 × 125 + 125. A
        // buffer of this length holds slot 6 exactly.
        int end = SaveFormat.HeadstoneOffset(5) + 125;
        // The cases, in order, are slot 0, slot 7, 124 bytes, and 125 strings whose last is not
        // hex ("G1" makes Convert.ToByte throw FormatException). The last is slot 6 with a buffer
        // one byte short, where the offset plus 125 passes the length.
        var refused = new (int Slot, List<string> Bytes, int Length)[]
        {
            (0, dungeon, end), (7, dungeon, end), (1, dungeon.Skip(1).ToList(), end),
            (1, dungeon.Take(124).Append("G1").ToList(), end), (6, dungeon, end - 1)
        };
        foreach (var (slot, bytes, length) in refused)
        {
            var save = new byte[length];
            Assert.False(OnlineDungeonImporter.ImportDungeon(save, SaveFormat.InventoryOffset, slot, new DungeonInfo { Bytes = bytes }));
            // Every refusal must leave the zero-filled buffer unchanged.
            Assert.All(save, b => Assert.Equal(0, b));
        }

        var fits = new byte[end];
        Assert.True(OnlineDungeonImporter.ImportDungeon(fits, SaveFormat.InventoryOffset, 6, new DungeonInfo { Bytes = dungeon }));
        // The last byte of the exact-size buffer receives the last of the 125 copied bytes.
        Assert.Equal(0xAB, fits[^1]);
    }
}
