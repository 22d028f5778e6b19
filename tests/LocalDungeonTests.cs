/*
 * Exercises local dungeon lists end to end. Lists are seeded and read back through LocalService,
 * which writes each list as a JSON file under Documents/Local Collections. The UI tests open the
 * save dialog or the browser as windows owned by the main window and wait for their asynchronous
 * loads. Dungeons are 125-byte headstones stored as one hex string per byte, and the helpers give
 * each test dungeon distinct bytes so that duplicate detection fires only where a test wants it.
 * The remaining tests call the service rules directly: list names, file naming, unreadable files
 * and the byte check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// Local lists: saving a headstone locally, browsing, exporting and importing lists, and using a
/// local dungeon in the game.
/// </summary>
public class LocalDungeonTests : AppTest
{
    /// <summary>
    /// Folder where each list is written as one JSON file named after the list.
    /// </summary>
    private static string Lists => Path.Combine(Documents, "Local Collections");
    /// <summary>
    /// Folder that the browser's export writes single dungeons into.
    /// </summary>
    private static string Exports => Path.Combine(Documents, "Exports");
    /// <summary>
    /// The 125 bytes of the first headstone in SaveFormat.Save(). These are the bytes the main
    /// window has selected after StartAsync(0), so a stored copy of them collides with the selected
    /// headstone.
    /// </summary>
    private static readonly byte[] Headstone1 = SaveFormat.Save()[SaveFormat.HeadstoneOffset(0)..(SaveFormat.HeadstoneOffset(0) + 125)];

    /// <summary>
    /// Stores each byte as two upper-case hex digits, one string per byte, in the same order as the
    /// array.
    /// </summary>
    private static LocalDungeonItem Dungeon(string name, string creator, byte[] bytes) =>
        new() { Name = name, Creator = creator, HexBytes = bytes.Select(b => b.ToString("X2")).ToList() };

    /// <summary>
    /// A Loran4 headstone carrying the name in its creator field, so each name has its own bytes.
    /// </summary>
    private static LocalDungeonItem Dungeon(string name, string creator = "alice")
    {
        var bytes = SaveFormat.Headstone("03040000", 0x21, 0x00);
        // Casting each char to a byte and copying from 0x5C makes the bytes depend on the name;
        // "Isz Gems" fills 0x5C through 0x63. Without this step every helper dungeon would share
        // its bytes, and any second one would be refused as a duplicate.
        name.Select(c => (byte)c).ToArray().CopyTo(bytes, 0x5C);
        return Dungeon(name, creator, bytes);
    }

    /// <summary>
    /// Saves a whole list in one call and fails the test at once if the service reports failure.
    /// </summary>
    private static async Task StoreAsync(string list, params LocalDungeonItem[] dungeons) =>
        Assert.True(await LocalService.SaveListAsync(new LocalDungeonList { Name = list, Dungeons = dungeons.ToList() }));

    /// <summary>
    /// Reads a list back from disk and gives its dungeon names in stored order. The null-forgiving
    /// operator assumes that the list exists.
    /// </summary>
    private static async Task<List<string>> StoredNames(string list) =>
        (await LocalService.LoadListAsync(list))!.Dungeons.Select(d => d.Name).ToList();

    private static string[] Shown(LocalDungeonBrowserWindow browser) =>
        Find<ListBox>(browser, "DungeonListBox").Items.Cast<LocalDungeonItem>().Select(d => d.Name).ToArray();

    private static async Task<SimpleDungeonExportDialog> OpenSaveDialogAsync(MainWindow main, int lists)
    {
        Click(main, "SaveLocalDungeonButton");
        await WaitUntil(() => main.OwnedWindows.OfType<SimpleDungeonExportDialog>().Any());
        var dialog = main.OwnedWindows.OfType<SimpleDungeonExportDialog>().Single();
        // The dialog fills its list combo after it opens, so waiting for the expected count avoids
        // choosing from a half-filled combo.
        await WaitUntil(() => Find<ComboBox>(dialog, "ListComboBox").ItemCount == lists);
        return dialog;
    }

    private static async Task<LocalDungeonBrowserWindow> OpenBrowserAsync(MainWindow main, int lists)
    {
        Click(main, "BrowseLocalDungeonsButton");
        await WaitUntil(() => main.OwnedWindows.OfType<LocalDungeonBrowserWindow>().Any());
        var browser = main.OwnedWindows.OfType<LocalDungeonBrowserWindow>().Single();
        // The browser reports "Loaded N lists" once its list combo is filled. Waiting for the
        // exact count ties the check to the lists this test stored.
        await WaitUntil(() => Status(browser) == $"Loaded {lists} lists");
        return browser;
    }

    private static void PickList(LocalDungeonBrowserWindow browser, string list)
    {
        var combo = Find<ComboBox>(browser, "ListSelectionComboBox");
        // Items are labels such as "Farming (2 dungeons)". Matching the name plus " (" stops a
        // name from matching a longer name that begins with it, and no match gives -1, which
        // clears the selection.
        combo.SelectedIndex = combo.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(list + " ("));
    }

    private static void PickDungeon(LocalDungeonBrowserWindow browser, string name)
    {
        var box = Find<ListBox>(browser, "DungeonListBox");
        // Single fails the test when the name is absent or appears twice.
        box.SelectedItem = box.Items.Cast<LocalDungeonItem>().Single(d => d.Name == name);
    }

    [AvaloniaFact]
    public async Task Save_locally_adds_the_headstone_under_the_typed_name_to_the_chosen_list()
    {
        await StoreAsync("Farming", Dungeon("Old Run"));
        await StoreAsync("Testing");
        var main = await StartAsync(0);
        var dialog = await OpenSaveDialogAsync(main, 2);
        var lists = Find<ComboBox>(dialog, "ListComboBox");
        lists.SelectedItem = lists.Items.Cast<LocalDungeonList>().Single(l => l.Name == "Farming");
        // The typed name has spaces around it, and both the status and the stored name show it
        // trimmed.
        Type(Find<TextBox>(dialog, "NameTextBox"), "  Pthumeru Run ");
        Click(dialog, "SaveButton");

        await WaitUntil(() => Status(main).Contains("Saved 'Pthumeru Run' to local list 'Farming'"));
        var stored = (await LocalService.LoadListAsync("Farming"))!.Dungeons;
        // The new dungeon is appended after the existing one, and the other list stays empty.
        Assert.Equal(new[] { "Old Run", "Pthumeru Run" }, stored.Select(d => d.Name));
        Assert.Equal(Headstone1, stored[1].HexBytes.Select(h => System.Convert.ToByte(h, 16)));
        Assert.Empty((await LocalService.LoadListAsync("Testing"))!.Dungeons);
    }

    [AvaloniaFact]
    public async Task Save_locally_into_a_list_made_with_the_plus_button_selects_and_fills_it()
    {
        await StoreAsync("Farming");
        var main = await StartAsync(0);
        var dialog = await OpenSaveDialogAsync(main, 1);
        Click(dialog, "NewListButton");
        // The plus button opens a further window owned by the save dialog, whose single text box
        // takes the new list name.
        await WaitUntil(() => dialog.OwnedWindows.LastOrDefault()?.GetVisualDescendants().OfType<TextBox>().Any() == true);
        Type(dialog.OwnedWindows.Last().GetVisualDescendants().OfType<TextBox>().Single(), "New Runs");
        await ClickInDialogAsync(dialog, "Create");

        var lists = Find<ComboBox>(dialog, "ListComboBox");
        // After Create, the new list is added and selected, so the save goes there and not into
        // Farming.
        await WaitUntil(() => (lists.SelectedItem as LocalDungeonList)?.Name == "New Runs");
        Assert.Equal(2, lists.ItemCount);
        Type(Find<TextBox>(dialog, "NameTextBox"), "Pthumeru Run");
        Click(dialog, "SaveButton");

        await WaitUntil(() => Status(main).Contains("Saved 'Pthumeru Run' to local list 'New Runs'"));
        Assert.Equal(new[] { "Pthumeru Run" }, await StoredNames("New Runs"));
        Assert.Empty((await LocalService.LoadListAsync("Farming"))!.Dungeons);
    }

    [AvaloniaFact]
    public async Task Save_locally_refuses_a_short_name_and_bytes_already_stored()
    {
        await StoreAsync("Farming", Dungeon("Old Run", "alice", Headstone1));
        var main = await StartAsync(0);
        var dialog = await OpenSaveDialogAsync(main, 1);
        var save = Find<Button>(dialog, "SaveButton");
        // The selected headstone's bytes are already stored as "Old Run". Save therefore stays
        // disabled for a valid name, and the status names the stored copy.
        Type(Find<TextBox>(dialog, "NameTextBox"), "Fresh Name");
        Assert.False(save.IsEnabled);
        Assert.Equal("This dungeon already exists as: 'Old Run'", Status(dialog));
        Click(dialog, "CancelButton");
        await WaitUntil(() => main.OwnedWindows.Count == 0);

        // Headstone 2 has different bytes, so from here only the name length decides: two
        // characters keep Save disabled and three enable it.
        Find<ComboBox>(main, "HeadstoneSelectionComboBox").SelectedIndex = 1;
        await WaitUntil(() => Status(main).Contains("Loaded data for Headstone 2"));
        dialog = await OpenSaveDialogAsync(main, 1);
        save = Find<Button>(dialog, "SaveButton");
        Type(Find<TextBox>(dialog, "NameTextBox"), "ab");
        Assert.False(save.IsEnabled);
        Type(Find<TextBox>(dialog, "NameTextBox"), "abc");
        Assert.True(save.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Browser_shows_the_picked_list_and_searches_it_by_name_or_creator()
    {
        // Two creator strings differ only in case, so the search must ignore case when it matches
        // a name or a creator.
        await StoreAsync("Farming", Dungeon("Pthumeru Run", "dana"), Dungeon("Loran Chalice", "bob"), Dungeon("Isz Gems", "Dana"));
        await StoreAsync("Testing", Dungeon("Test Run", "carol"));
        var browser = await OpenBrowserAsync(await StartAsync(0), 2);
        PickList(browser, "Testing");
        Assert.Equal(new[] { "Test Run" }, Shown(browser));
        PickList(browser, "Farming");
        Assert.Equal(new[] { "Pthumeru Run", "Loran Chalice", "Isz Gems" }, Shown(browser));

        Type(Find<TextBox>(browser, "SearchTextBox"), "loran");
        Assert.Equal(new[] { "Loran Chalice" }, Shown(browser));
        Type(Find<TextBox>(browser, "SearchTextBox"), "DANA");
        Assert.Equal(new[] { "Pthumeru Run", "Isz Gems" }, Shown(browser));
        // The search keeps the list order, and the status counts the matches against the whole
        // list.
        Assert.Equal("Showing 2 of 3 dungeons", Status(browser));
    }

    [AvaloniaFact]
    public async Task Browser_exports_deletes_and_reimports_a_dungeon_only_once()
    {
        await StoreAsync("Farming", Dungeon("Pthumeru Run"), Dungeon("Loran Chalice"), Dungeon("Isz Gems"));
        await StoreAsync("Testing", Dungeon("Test Run"));
        var browser = await OpenBrowserAsync(await StartAsync(0), 2);
        PickList(browser, "Farming");
        PickDungeon(browser, "Loran Chalice");
        Click(browser, "ExportSelectedButton");
        await WaitUntil(() => Status(browser).StartsWith("Exported 'Loran Chalice'"));
        // Export writes exactly one file, named with the dungeon name followed by an underscore.
        var exported = Assert.Single(Directory.GetFiles(Exports));
        Assert.StartsWith("Loran Chalice_", Path.GetFileName(exported));

        Click(browser, "DeleteDungeonButton");
        await ClickInDialogAsync(browser, "Yes");
        var lists = Find<ComboBox>(browser, "ListSelectionComboBox");
        // Deleting rebuilds the list labels with the new count and keeps the same list selected.
        // The file on disk agrees with the view.
        await WaitUntil(() => lists.Items.Contains("Farming (2 dungeons)"));
        Assert.Equal("Farming (2 dungeons)", lists.SelectedItem);
        Assert.Equal(new[] { "Pthumeru Run", "Isz Gems" }, Shown(browser));
        Assert.Equal(new[] { "Pthumeru Run", "Isz Gems" }, await StoredNames("Farming"));

        TestFiles.NextPicks.Enqueue(exported);
        Click(browser, "ImportFileButton");
        await WaitUntil(() => lists.Items.Contains("Farming (3 dungeons)"));
        // Importing the exported file adds the dungeon back at the end with the same bytes it had
        // before.
        Assert.Equal(Dungeon("Loran Chalice").HexBytes, (await LocalService.LoadListAsync("Farming"))!.Dungeons[2].HexBytes);

        // Importing the same file a second time is refused as already present, and the list keeps
        // three entries.
        TestFiles.NextPicks.Enqueue(exported);
        Click(browser, "ImportFileButton");
        await WaitUntil(() => Status(browser).Contains("already exists"));
        Assert.Equal(3, (await StoredNames("Farming")).Count);
    }

    [AvaloniaFact]
    public async Task Browser_deletes_a_list_after_confirmation_and_refresh_reads_new_lists()
    {
        await StoreAsync("Farming", Dungeon("Pthumeru Run"));
        await StoreAsync("Testing", Dungeon("Test Run"));
        var browser = await OpenBrowserAsync(await StartAsync(0), 2);
        var lists = Find<ComboBox>(browser, "ListSelectionComboBox");
        PickList(browser, "Testing");
        Click(browser, "DeleteListButton");
        await ClickInDialogAsync(browser, "No");
        // "No" must leave the file in place. The short delay lets any delete started by the dialog
        // finish before the file is checked.
        await Task.Delay(50);
        Assert.True(File.Exists(Path.Combine(Lists, "Testing.json")));

        Click(browser, "DeleteListButton");
        await ClickInDialogAsync(browser, "Yes");
        await WaitUntil(() => Status(browser) == "Loaded 1 lists");
        Assert.False(File.Exists(Path.Combine(Lists, "Testing.json")));
        Assert.Equal(new[] { "Farming (1 dungeons)" }, lists.Items.Cast<string>());

        // A list written directly through the service appears in the browser only after Refresh
        // rereads the folder.
        await StoreAsync("Later", Dungeon("Later Run"), Dungeon("Other Run"));
        Click(browser, "RefreshButton");
        await WaitUntil(() => lists.ItemCount == 2);
        Assert.Contains("Later (2 dungeons)", lists.Items.Cast<string>());
    }

    [AvaloniaFact]
    public async Task Use_in_game_writes_the_dungeon_into_the_selected_headstone_as_an_unsaved_edit()
    {
        // The chosen dungeon is an Isz5 headstone built with 0x21 and 0x0A. These show up as its
        // Fourth Layer and Pendulum values, so the written values can be told apart from what
        // headstone 3 held.
        var chosen = Dungeon("Isz Gems", "alice", SaveFormat.Headstone("04050000", 0x21, 0x0A, 0x05, 0x06));
        await StoreAsync("Farming", Dungeon("Pthumeru Run"), chosen);
        var main = await StartAsync(0);
        Find<ComboBox>(main, "HeadstoneSelectionComboBox").SelectedIndex = 2;
        await WaitUntil(() => Status(main).Contains("Loaded data for Headstone 3"));
        var browser = await OpenBrowserAsync(main, 1);
        PickDungeon(browser, "Isz Gems");
        Click(browser, "ImportSelectedButton");

        await WaitUntil(() => Status(main).Contains("Local dungeon 'Isz Gems' written to Headstone 3"));
        Assert.Equal(("04 05 00 00", "21", "0A"), (Value(main, "Dungeon ID"), Value(main, "Fourth Layer"), Value(main, "Pendulum")));
        // Using the dungeon changes only the loaded data, and the save file stays as written until
        // Save changes.
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(Save0));

        Click(main, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(main, "SaveChangesButton").IsEnabled);
        // After saving, the third headstone in the file holds the chosen bytes and every byte
        // before it is unchanged.
        Assert.Equal(chosen.HexBytes, HeadstoneInFile(Save0, 2).Select(b => b.ToString("X2")));
        Assert.Equal(SaveFormat.Save()[..SaveFormat.HeadstoneOffset(2)], File.ReadAllBytes(Save0)[..SaveFormat.HeadstoneOffset(2)]);
    }

    [Fact]
    public async Task Saving_a_dungeon_needs_a_list_name()
    {
        // A null or blank list name is refused before anything is written, so no list file
        // appears.
        Assert.False(await LocalService.SaveDungeonAsync(Dungeon("Pthumeru Run"), null));
        Assert.False(await LocalService.SaveDungeonAsync(Dungeon("Pthumeru Run"), "  "));
        Assert.Empty(Directory.GetFiles(Lists));
    }

    [Fact]
    public async Task Saving_a_dungeon_joins_the_list_in_the_same_file_and_leaves_an_unreadable_list_alone()
    {
        await StoreAsync("Runs_Farming", Dungeon("Pthumeru Run"));
        // "runs/farming" differs from the stored list in case and uses a slash. It still joins
        // Runs_Farming in the same file rather than creating a second file.
        Assert.True(await LocalService.SaveDungeonAsync(Dungeon("Isz Gems"), "runs/farming"));
        Assert.Equal(new[] { "Pthumeru Run", "Isz Gems" }, await StoredNames("Runs_Farming"));
        Assert.Single(Directory.GetFiles(Lists));

        var broken = Path.Combine(Lists, "Broken.json");
        // Truncated JSON cannot be read as a list. The save fails, and the file text stays exactly
        // as it was instead of being replaced by a new list.
        File.WriteAllText(broken, "{ \"Name\": \"Broken\", \"Dungeons\": [");
        Assert.False(await LocalService.SaveDungeonAsync(Dungeon("Loran Chalice"), "Broken"));
        Assert.Equal("{ \"Name\": \"Broken\", \"Dungeons\": [", File.ReadAllText(broken));
    }

    [Fact]
    public void Hex_data_must_be_125_bytes_not_stored_yet()
    {
        var stored = Dungeon("Old Run", "alice", Headstone1);
        // Lower-casing the stored hex shows that the duplicate check ignores the case of hex
        // digits.
        stored.HexBytes = stored.HexBytes.Select(h => h.ToLower()).ToList();
        // A Hintertomb3 headstone is 125 bytes and differs from the stored one, so it passes.
        // Arrays of 124 or 126 bytes fail on length alone.
        Assert.True(LocalService.ValidateHexData(SaveFormat.Headstone("02030000", 0, 0), new() { stored }));
        Assert.False(LocalService.ValidateHexData(new byte[124], new()));
        Assert.False(LocalService.ValidateHexData(new byte[126], new()));
        Assert.False(LocalService.ValidateHexData(Headstone1, new() { stored }));
    }

    [Fact]
    public async Task A_list_name_with_a_slash_is_written_to_a_file_with_an_underscore()
    {
        await StoreAsync("Runs/Farming", Dungeon("Pthumeru Run"));
        // The slash becomes an underscore in the file name, yet the list still loads under its
        // original name.
        Assert.Equal(new[] { Path.Combine(Lists, "Runs_Farming.json") }, Directory.GetFiles(Lists));
        Assert.Equal(new[] { "Pthumeru Run" }, await StoredNames("Runs/Farming"));
    }

    [Fact]
    public async Task Importing_a_malformed_file_gives_null()
    {
        var file = Path.Combine(Home, "bad.json");
        // Both a cut-off file and a complete object without hex bytes give null rather than a
        // dungeon.
        File.WriteAllText(file, "{ \"Name\": \"Half");
        Assert.Null(await LocalService.ImportDungeonFromFileAsync(file));
        File.WriteAllText(file, "{ \"Name\": \"No Bytes\", \"Creator\": \"alice\" }");
        Assert.Null(await LocalService.ImportDungeonFromFileAsync(file));
    }
}
