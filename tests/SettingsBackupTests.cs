/*
 * Covers the SETTINGS window, the Backup Manager opened from it, and the static BackupManager
 * calls behind them. By default, backups go to Documents/Backups as .bak files, each paired with a
 * .meta file that gives back its name, notes and original file name. Some tests seed backups with
 * BackupManager.CreateBackupAsync and then check what the manager window lists. The folder-opening
 * buttons are tested by pointing PATH, for one test, at a folder that holds a fake xdg-open or
 * none. Several tests check that the main window picks up settings saved or saves restored from
 * the other windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// The SETTINGS window and the Backup Manager it opens, and the BackupManager rules behind them.
/// </summary>
public class SettingsBackupTests : AppTest
{
    /// <summary>
    /// The default backup folder, which the settings window shows when no other folder is chosen.
    /// </summary>
    private static string Backups => Path.Combine(Documents, "Backups");

    private static async Task<SettingsWindow> OpenSettingsAsync(MainWindow main)
    {
        Click(main, "SettingsButton");
        SettingsWindow? settings = null;
        // The assignment inside the predicate keeps the window found on the last poll, so it can
        // be returned once the wait ends.
        await WaitUntil(() => (settings = main.OwnedWindows.OfType<SettingsWindow>().SingleOrDefault()) != null);
        return settings!;
    }

    /// <summary>
    /// The Backup Manager as SETTINGS opens it, for the save selected in the main window.
    /// </summary>
    private async Task<BackupManagerWindow> OpenBackupManagerAsync(MainWindow? main = null)
    {
        // With no main window given, the app starts with the first save selected, the save that
        // the manager then backs up and restores.
        var settings = await OpenSettingsAsync(main ?? await StartAsync(0));
        Click(settings, "OpenBackupManagerButton");
        BackupManagerWindow? manager = null;
        await WaitUntil(() => (manager = settings.OwnedWindows.OfType<BackupManagerWindow>().SingleOrDefault()) != null);
        return manager!;
    }

    private static BackupInfo[] Listed(BackupManagerWindow manager) =>
        Find<ListBox>(manager, "BackupListBox").Items.Cast<BackupInfo>().ToArray();

    /// <summary>
    /// Runs the test with PATH holding only a folder with a fake xdg-open that appends its
    /// argument to log (or with no xdg-open at all when log is null).
    /// </summary>
    private static async Task WithOpenerAsync(string? log, Func<Task> test)
    {
        // PATH is replaced rather than extended, so only this folder is searched for the opener.
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        if (log != null)
        {
            var script = Path.Combine(bin, "xdg-open");
            // Each call appends its first argument as one line, so the log holds one line per
            // folder opened, in order.
            File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
            // The script needs the user execute bit before it can be run, and SetUnixFileMode
            // works only on Unix-like systems.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin);
        // PATH is process-wide, so it is restored in finally even when the test body throws.
        try { await test(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task Save_stores_backup_folder_and_auto_backup_for_the_file_the_main_window_and_its_saves()
    {
        var main = await StartAsync(0);
        var settings = await OpenSettingsAsync(main);
        var folder = Path.Combine(Home, "MyBackups");
        TestFiles.NextPicks.Enqueue(folder);
        Click(settings, "ChangeBackupDirButton");
        await WaitUntil(() => Find<TextBox>(settings, "BackupDirTextBox").Text == folder);
        Find<CheckBox>(settings, "AutoBackupCheckBox").IsChecked = true;
        Click(settings, "SaveSettingsButton");
        // Saving closes the settings window, after which the file holds the new folder and the
        // auto-backup flag.
        await WaitUntil(() => main.OwnedWindows.Count == 0);
        Assert.Equal((folder, true), (ConfigurationManager.LoadSettings().CustomBackupDirectory, ConfigurationManager.LoadSettings().AutoBackupEnabled));

        // Picking another save makes the main window write its own settings object.
        StatusHistory.Clear();
        Find<ComboBox>(main, "DiscoveredSaveFilesComboBox").SelectedIndex = 1;
        await WaitUntil(() => StatusHistory.Any(s => s.Contains("Loaded data for Headstone 1")));
        var saved = ConfigurationManager.LoadSettings();
        // Changing saves makes the main window write its own settings object. That object must
        // already carry the new folder and flag, or this write would undo the saved settings.
        Assert.Equal((Save1, folder, true), (saved.LastSelectedIndividualSaveFilePath, saved.CustomBackupDirectory, saved.AutoBackupEnabled));

        Click(main, "EmptyHeadstoneButton");
        await ClickInDialogAsync(main, "Delete");
        await WaitUntil(() => Find<Button>(main, "SaveChangesButton").IsEnabled);
        Click(main, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(main, "SaveChangesButton").IsEnabled);
        // Emptying headstone 1 and saving with auto backup on makes one backup in the new folder,
        // named after Save1. The backup holds the file as it was before the save.
        var backup = Assert.Single(Directory.GetFiles(folder, "*_auto_save_*.bak"));
        Assert.StartsWith("userdata0001_auto_save_", Path.GetFileName(backup));
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(backup));
    }

    [AvaloniaFact]
    public async Task Cancel_keeps_the_old_settings_in_the_file_and_in_the_main_window()
    {
        var main = await StartAsync(0);
        // The raw text is compared to show that Cancel writes nothing at all, not just the same
        // values.
        var before = File.ReadAllText(SettingsFile);
        var settings = await OpenSettingsAsync(main);
        TestFiles.NextPicks.Enqueue(Path.Combine(Home, "MyBackups"));
        Click(settings, "ChangeBackupDirButton");
        await WaitUntil(() => Find<TextBox>(settings, "BackupDirTextBox").Text!.EndsWith("MyBackups"));
        Find<CheckBox>(settings, "AutoBackupCheckBox").IsChecked = true;
        Click(settings, "CancelButton");
        await WaitUntil(() => main.OwnedWindows.Count == 0);
        Assert.Equal(before, File.ReadAllText(SettingsFile));

        settings = await OpenSettingsAsync(main);
        // Reopening shows the default folder and an unchecked box, so the main window kept its old
        // values too.
        Assert.Equal(Backups, Find<TextBox>(settings, "BackupDirTextBox").Text);
        Assert.False(Find<CheckBox>(settings, "AutoBackupCheckBox").IsChecked);
    }

    [AvaloniaFact]
    public async Task Config_and_dungeons_folder_buttons_open_their_folders_with_the_platform_opener()
    {
        var log = Path.Combine(Home, "opened.txt");
        await WithOpenerAsync(log, async () =>
        {
            var settings = await OpenSettingsAsync(await StartAsync(null));
            Click(settings, "OpenConfigFolderButton");
            // The opener runs as a separate process, so the test waits for each log line before
            // the next click.
            await WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 1);
            Click(settings, "OpenLocalDungeonsButton");
            await WaitUntil(() => File.ReadAllLines(log).Length == 2);
        });
        // The config folder is .config/DorriLio under Home, and the dungeons folder is Local
        // Collections in Documents.
        Assert.Equal(new[] { Path.Combine(Home, ".config", "DorriLio"), Path.Combine(Documents, "Local Collections") }, File.ReadAllLines(log));
    }

    [AvaloniaFact]
    public async Task A_missing_opener_is_reported_on_the_console_and_settings_stay_open()
    {
        var console = Console.Out;
        var output = new StringWriter();
        await WithOpenerAsync(null, async () =>
        {
            var main = await StartAsync(null);
            var settings = await OpenSettingsAsync(main);
            // Output is captured only around the clicks and restored in finally, so a failing
            // click cannot leave the console redirected.
            Console.SetOut(output);
            try
            {
                Click(settings, "OpenConfigFolderButton");
                Click(settings, "OpenLocalDungeonsButton");
            }
            finally { Console.SetOut(console); }
            // With no opener on PATH both clicks fail. Both failures are on the console by the
            // time Click returns, and the settings window stays open as the main window's only
            // owned window.
            Assert.Contains("Failed to open config folder", output.ToString());
            Assert.Contains("Failed to open local dungeons folder", output.ToString());
            Assert.Same(settings, Assert.Single(main.OwnedWindows));
            Assert.True(settings.IsVisible);
        });
    }

    [AvaloniaFact]
    public async Task Backup_manager_creates_a_named_backup_and_restores_it_only_once_one_is_selected()
    {
        var manager = await OpenBackupManagerAsync();
        Click(manager, "CreateBackupButton");
        Window? dialog = null;
        // The create dialog is ready once it has two text boxes: the first takes the backup name
        // and the second its notes.
        await WaitUntil(() => (dialog = manager.OwnedWindows.LastOrDefault()) != null && dialog.GetVisualDescendants().OfType<TextBox>().Count() == 2);
        var boxes = dialog!.GetVisualDescendants().OfType<TextBox>().ToArray();
        Type(boxes[0], "Before boss");
        Type(boxes[1], "Pthumeru run");
        await ClickInDialogAsync(manager, "CREATE");
        await WaitUntil(() => Listed(manager).Length == 1);
        Assert.StartsWith("Backup created successfully", Find<TextBlock>(manager, "StatusTextBlock").Text);
        var backup = Listed(manager)[0];
        // The display name starts with the custom name and the original file name, followed by a
        // part in parentheses.
        Assert.StartsWith("Before boss - userdata0000 (", backup.DisplayName);
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(backup.FilePath));

        Click(manager, "RestoreBackupButton");
        // Restore without a selection only sets a status message.
        Assert.Equal("Please select a backup to restore.", Find<TextBlock>(manager, "StatusTextBlock").Text);

        // Overwriting Save0 with three bytes makes the restore visible and gives the safety copy
        // known contents.
        File.WriteAllBytes(Save0, new byte[] { 1, 2, 3 });
        Find<ListBox>(manager, "BackupListBox").SelectedIndex = 0;
        Click(manager, "RestoreBackupButton");
        await ClickInDialogAsync(manager, "Restore");
        // The list reloads once the restore is done, now with the safety copy of the save.
        await WaitUntil(() => Listed(manager).Length == 2);
        Assert.StartsWith("Backup restored successfully", Find<TextBlock>(manager, "StatusTextBlock").Text);
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(Save0));
        // The restore first copies the current save to a prerestore backup, so the three-byte file
        // survives next to the restored save.
        var safety = Assert.Single(Directory.GetFiles(Backups, "userdata0000_prerestore_*.bak"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(safety));
    }

    [AvaloniaFact]
    public async Task A_backup_restored_from_settings_is_read_in_so_the_next_save_keeps_it()
    {
        var main = await StartAsync(0);
        // The backup is taken before the rite edit, so restoring it must bring back the unedited
        // headstone.
        await BackupManager.CreateBackupAsync(Save0, "before", "");
        Find<ComboBox>(main, "RiteSlot4ComboBox").SelectedIndex = 4;
        Click(main, "ApplyRitesButton");
        // Saving writes the rite change to the file, so the file now differs from the backup.
        Click(main, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(main, "SaveChangesButton").IsEnabled);

        var manager = await OpenBackupManagerAsync(main);
        Find<ListBox>(manager, "BackupListBox").SelectedItem = Listed(manager).Single(b => b.CustomName == "before");
        Click(manager, "RestoreBackupButton");
        await ClickInDialogAsync(manager, "Restore");
        await WaitUntil(() => Find<TextBlock>(manager, "StatusTextBlock").Text!.StartsWith("Backup restored successfully"));
        var settings = (Window)manager.Owner!;
        Click(manager, "CloseButton");
        Click(settings, "CancelButton");
        // Rite 4 shows zeros again only if the main window reread the restored file after the two
        // windows closed.
        await WaitUntil(() => Value(main, "Rite 4") == "00 00 00 00 00 00 00 00");

        Find<ComboBox>(main, "RiteSlot1ComboBox").SelectedIndex = 0;
        Click(main, "ApplyRitesButton");
        Click(main, "SaveChangesButton");
        await WaitUntil(() => !Find<Button>(main, "SaveChangesButton").IsEnabled);
        var expected = SaveFormat.Save();
        // The expected file is the original save with only the byte that slot 1 writes cleared.
        // The rite 4 edit made before the restore must not come back with this save.
        expected[SaveFormat.HeadstoneOffset(0) + 0x3C + 7] = 0;
        Assert.Equal(expected, File.ReadAllBytes(Save0));
    }

    [AvaloniaFact]
    public async Task Backup_manager_exports_deletes_and_refreshes_backups()
    {
        await BackupManager.CreateBackupAsync(Save0, "keep", "");
        await BackupManager.CreateBackupAsync(Save0, "gone", "");
        var manager = await OpenBackupManagerAsync();
        var list = Find<ListBox>(manager, "BackupListBox");
        var keep = Listed(manager).Single(b => b.CustomName == "keep");
        var gone = Listed(manager).Single(b => b.CustomName == "gone");

        var exports = Directory.CreateDirectory(Path.Combine(Home, "Exports")).FullName;
        // The picked path names a zip file, but the backup is written into that folder under its
        // own file name, with its .meta file beside it.
        TestFiles.NextPicks.Enqueue(Path.Combine(exports, "backup.zip"));
        list.SelectedItem = keep;
        Click(manager, "ExportBackupButton");
        await WaitUntil(() => Find<TextBlock>(manager, "StatusTextBlock").Text!.Contains("exported successfully"));
        Assert.Equal(File.ReadAllBytes(keep.FilePath), File.ReadAllBytes(Path.Combine(exports, Path.GetFileName(keep.FilePath))));
        Assert.True(File.Exists(Path.Combine(exports, Path.GetFileName(keep.FilePath) + ".meta")));

        list.SelectedItem = gone;
        Click(manager, "DeleteBackupButton");
        await ClickInDialogAsync(manager, "Delete");
        await WaitUntil(() => Listed(manager).Length == 1);
        // Deleting removes both the backup and its .meta file.
        Assert.False(File.Exists(gone.FilePath) || File.Exists(gone.FilePath + ".meta"));

        // A .bak placed straight into the folder with no .meta file is listed after Refresh.
        var added = Path.Combine(Backups, "userdata0001_added.bak");
        File.WriteAllBytes(added, SaveFormat.Save());
        Click(manager, "RefreshButton");
        // Both sides are sorted, so the order of the list plays no part in this check.
        Assert.Equal(new[] { added, keep.FilePath }.Order(), Listed(manager).Select(b => b.FilePath).Order());
    }

    [Fact]
    public async Task Metadata_gives_the_backup_its_name_notes_and_original_file()
    {
        await BackupManager.CreateBackupAsync(Save0, "Before boss", "Pthumeru run");
        var backup = Assert.Single(BackupManager.GetAllBackups());
        // The metadata written by CreateBackupAsync gives back the name, the notes and the name of
        // the save file the backup was made from.
        Assert.Equal(("Before boss", "Pthumeru run", "userdata0000"), (backup.CustomName, backup.Notes, backup.OriginalFileName));
    }

    [Fact]
    public async Task Notes_typed_over_several_lines_with_blank_and_repeated_lines_are_read_back()
    {
        // Notes with blank and repeated lines must come back exactly as written, line breaks
        // included.
        await BackupManager.CreateBackupAsync(Save0, "multi", "first\n\nsecond\nsecond\n\nthird");
        var backup = Assert.Single(BackupManager.GetAllBackups());
        Assert.Equal(("multi", "first\n\nsecond\nsecond\n\nthird"), (backup.CustomName, backup.Notes));
    }

    [Fact]
    public async Task Restoring_a_missing_backup_is_refused_and_leaves_the_save()
    {
        var missing = new BackupInfo(Path.Combine(Backups, "userdata0000_gone.bak"), "gone", DateTime.Now);
        // A missing backup gives this exact error string. No prerestore copy appears, so the check
        // comes before anything is written.
        Assert.Equal("Error: Backup file not found.", await BackupManager.RestoreBackupAsync(Save0, missing));
        Assert.Equal(SaveFormat.Save(), File.ReadAllBytes(Save0));
        Assert.Empty(Directory.GetFiles(Backups));
    }
}
