/*
 * Drives the main window from start-up through the AppTest helpers, where StartAsync(0) starts
 * with the first discovered save loaded. Each folder picker is answered from TestFiles.NextPicks,
 * one queued path per click. The tests cover save discovery in both path modes, the inventory and
 * headstone lists, the simple and advanced headstone views with their paging, and the default path
 * kept in the settings file. Loading finishes after the click returns, so each step waits on the
 * status text or the combo contents before it asserts.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// Finding saves and showing a save's headstones, from the program's start.
/// </summary>
public class HeadstoneViewTests : AppTest
{
    /// <summary>
    /// Gives the file paths of the discovered saves in combo order, used to check which saves a
    /// scan found.
    /// </summary>
    private static string[] SaveNames(Window window) =>
        Find<ComboBox>(window, "DiscoveredSaveFilesComboBox").Items.Cast<DiscoveredSaveFile>().Select(s => s.FilePath).ToArray();

    [AvaloniaFact]
    public async Task Start_and_select_folder_list_the_saves_and_a_folder_without_user_is_reported()
    {
        var window = await StartAsync(null);
        Assert.Equal(new[] { Save0, Save1 }, SaveNames(window));

        // A folder with no user subdirectory is refused. The status names the missing directory,
        // and the save list is emptied rather than left holding the earlier scan.
        var plainFolder = Directory.CreateDirectory(Path.Combine(Home, "not-shadps4")).FullName;
        TestFiles.NextPicks.Enqueue(plainFolder);
        Click(window, "SelectShadPS4FolderButton");
        await WaitUntil(() => Status(window).Contains("missing 'user' subdirectory"));
        Assert.Empty(SaveNames(window));

        // A second profile folder next to SaveFolder holds another userdata0000, so two saves
        // share a file name. The distinct labels show that the display name tells them apart.
        var otherProfile = Directory.CreateDirectory(SaveFolder.Replace("1000", "1001")).FullName;
        File.WriteAllBytes(Path.Combine(otherProfile, "userdata0000"), SaveFormat.Save());
        TestFiles.NextPicks.Enqueue(ShadPS4);
        Click(window, "SelectShadPS4FolderButton");
        await WaitUntil(() => SaveNames(window).Length == 3);
        var labels = Find<ComboBox>(window, "DiscoveredSaveFilesComboBox").Items.Cast<DiscoveredSaveFile>().Select(s => s.DisplayName);
        Assert.Equal(3, labels.Distinct().Count());
    }

    [AvaloniaFact]
    public async Task Switching_mode_scans_each_mode_own_folder()
    {
        // Both remembered folders are set, so each switch must rescan the folder that belongs to
        // the new mode and put that folder in the path box.
        WriteSettings(new AppSettings { LastShadPS4FolderPath = ShadPS4, LastCustomSaveFolderPath = SaveFolder });
        var window = await StartAsync(null);

        Click(window, "SwitchModeButton");
        await WaitUntil(() => Find<TextBlock>(window, "PathModeLabel").Text == "SAVEFOLDER directly:" && SaveNames(window).Length == 2);
        Assert.Equal(SaveFolder, Find<TextBox>(window, "ShadPS4FolderPathTextBox").Text);

        Click(window, "SwitchModeButton");
        await WaitUntil(() => Find<TextBlock>(window, "PathModeLabel").Text == "shadPS4 PATH:" && SaveNames(window).Length == 2);
        Assert.Equal(ShadPS4, Find<TextBox>(window, "ShadPS4FolderPathTextBox").Text);
    }

    [AvaloniaFact]
    public async Task Picking_a_save_shows_the_inventory_and_six_headstones_and_a_save_without_signature_is_reported()
    {
        // Overwriting Save1 with 100000 zero bytes leaves it without an inventory signature, while
        // Save0 keeps its own.
        File.WriteAllBytes(Save1, new byte[100000]);
        var window = await StartAsync(0);

        Assert.Contains(StatusHistory, s => s.Contains("Inventory at 0x800."));
        var headstones = Find<ComboBox>(window, "HeadstoneSelectionComboBox");
        Assert.Equal(Enumerable.Range(1, 6).Select(i => $"Headstone {i}"), headstones.Items.Cast<string>());

        Find<ComboBox>(window, "DiscoveredSaveFilesComboBox").SelectedIndex = 1;
        // Picking the save without a signature must report the missing signature and disable the
        // headstone selector.
        await WaitUntil(() => StatusHistory.Any(s => s.Contains("Inventory signature not found")));
        Assert.False(headstones.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Picking_a_headstone_fills_the_simple_and_advanced_tabs()
    {
        var window = await StartAsync(0);
        Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex = 1;
        await WaitUntil(() => Status(window).Contains("Loaded data for Headstone 2"));

        string Selected(string name) => Find<ComboBox>(window, name).SelectedItem!.ToString()!;
        Assert.Equal(new[] { "Cursed", "None", "None", "Sinister" }, new[] { "RiteSlot1ComboBox", "RiteSlot2ComboBox", "RiteSlot3ComboBox", "RiteSlot4ComboBox" }.Select(Selected));
        Assert.Equal("Closed", Selected("FourthLayerStatusComboBox"));
        Assert.Equal("Off", Selected("PoisonStatusComboBox"));
        // The dungeon line shows the name resolved from the ID, followed by the ID bytes in hex.
        Assert.Equal("Dungeon Type: Hintertomb3 (ID 02030000)", Find<TextBlock>(window, "DungeonTypeHexInfoTextBlock").Text);
        Assert.Equal("Join Requirements: 03 Cursed | 00 None | 00 None | 04 Sinister", Find<TextBlock>(window, "JoinReqsHexInfoTextBlock").Text);
        Assert.StartsWith("0000: 1D 00 00 00", Find<TextBox>(window, "RawHexDumpTextBox").Text);

        // Ten property editors are split eight and two across the two pages of the advanced tab.
        // Next shows the second page, Prev returns to the first, and the indicator follows each
        // move.
        Assert.Equal(10, window.HeadstonePropertyEditors.Count);
        var page1 = (StackPanel)Find<ScrollViewer>(window, "PropertiesPage1").Content!;
        var page2 = (StackPanel)Find<ScrollViewer>(window, "PropertiesPage2").Content!;
        Assert.Equal((8, 2), (page1.Children.Count, page2.Children.Count));
        Click(window, "NextPageButton");
        Assert.True(page2.Parent is ScrollViewer { IsVisible: true });
        Assert.Equal("Page 2/2", Find<TextBlock>(window, "PageIndicatorTextBlock").Text);
        Click(window, "PrevPageButton");
        Assert.Equal("Page 1/2", Find<TextBlock>(window, "PageIndicatorTextBlock").Text);

        // Isz5 has poison but no fourth layer; Pthumeru1 has neither.
        Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex = 3;
        await WaitUntil(() => Status(window).Contains("Loaded data for Headstone 4"));
        Assert.Equal(("N/A", false), (Selected("FourthLayerStatusComboBox"), Find<ComboBox>(window, "FourthLayerStatusComboBox").IsEnabled));
        Assert.Equal("Off (100%)", Selected("PoisonStatusComboBox"));
        Find<ComboBox>(window, "HeadstoneSelectionComboBox").SelectedIndex = 4;
        await WaitUntil(() => Status(window).Contains("Loaded data for Headstone 5"));
        Assert.Equal(("N/A", false), (Selected("PoisonStatusComboBox"), Find<ComboBox>(window, "PoisonStatusComboBox").IsEnabled));
    }

    [AvaloniaFact]
    public async Task Set_as_default_keeps_the_path_across_a_restart()
    {
        var window = await StartAsync(null);
        Click(window, "SetDefaultShadPS4PathButton");
        // Set as default writes the current path into the settings file at once, before the window
        // closes.
        Assert.Equal(ShadPS4, ConfigurationManager.LoadSettings().DefaultShadPS4FolderPath);
        window.Close();

        // Only the default can supply the folder now.
        WriteSettings(new AppSettings { DefaultShadPS4FolderPath = ShadPS4 });
        // The restart must fill the path box from the default alone and scan that folder, finding
        // the same two saves.
        var restarted = await StartAsync(null);
        Assert.Equal(ShadPS4, Find<TextBox>(restarted, "ShadPS4FolderPathTextBox").Text);
        Assert.Equal(2, SaveNames(restarted).Length);
    }
}
