using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorriLio.AvaloniaGUI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DorriLio.AvaloniaGUI.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// The program's own App under the headless platform; file pickers answer from TestFiles.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(_ => UseTestFiles());

    /// <summary>
    /// TopLevel asks the locator for an IStorageProviderFactory first; the reference assembly hides
    /// the locator's binding API, hence reflection.
    /// </summary>
    private static void UseTestFiles()
    {
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(TestFiles)).Invoke(binding, new object[] { new TestFiles() });
    }
}

/// <summary>
/// Headless windows have no file dialogs: each picker call takes the next queued path (none
/// queued = cancelled).
/// </summary>
public class TestFiles : IStorageProviderFactory
{
    public static readonly Queue<string> NextPicks = new();

    public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Picker>();

    public class Picker : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            string? path = NextPicks.Count > 0 ? NextPicks.Dequeue() : null;
            return method!.Name switch
            {
                "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(path == null ? [] : [Item.Of<IStorageFolder>(path)]),
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(path == null ? [] : [Item.Of<IStorageFile>(path)]),
                "SaveFilePickerAsync" => Task.FromResult(path == null ? null : Item.Of<IStorageFile>(path)),
                _ => throw new NotSupportedException(method.Name)
            };
        }
    }

    public class Item : DispatchProxy
    {
        private string _path = "";

        public static T Of<T>(string path) where T : class
        {
            var item = Create<T, Item>();
            ((Item)(object)item)._path = path;
            return item;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(_path)),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_path)),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }
}

/// <summary>
/// A save laid out as ../shared/headstone-format.md defines it.
/// </summary>
public static class SaveFormat
{
    public const int InventoryOffset = 0x800;
    public static readonly byte[] Signature = { 0x49, 0x4E, 0x56, 0x00, 0x01, 0x00, 0x00, 0x00 };

    public static int HeadstoneOffset(int index) => InventoryOffset + 88328 + index * 125;

    public static byte[] Headstone(string dungeonId, byte fourthLayer, byte pendulum, params byte[] rites)
    {
        var block = new byte[125];
        block[0] = 0x1D;
        Convert.FromHexString(dungeonId).CopyTo(block, 0x10);
        block[0x14] = fourthLayer;
        block[0x3B] = pendulum;
        for (int slot = 0; slot < rites.Length; slot++) block[0x3C + slot * 8 + 7] = rites[slot];
        "tester".Select(c => (byte)c).ToArray().CopyTo(block, 0x5C);
        return block;
    }

    /// <summary>
    /// Headstone 1 Pthumeru5 (fourth layer open, poison on, Fetid + Rotted), 2 Hintertomb3, 3
    /// Loran4, 4 Isz5, 5 Pthumeru1, 6 empty.
    /// </summary>
    public static byte[] Save()
    {
        var save = new byte[InventoryOffset + 88328 + 6 * 125 + 64];
        Signature.CopyTo(save, InventoryOffset);
        Headstone("01050000", 0x01, 0x0D, 0x01, 0x02).CopyTo(save, HeadstoneOffset(0));
        Headstone("02030000", 0x10, 0x09, 0x03, 0x00, 0x00, 0x04).CopyTo(save, HeadstoneOffset(1));
        Headstone("03040000", 0x21, 0x00).CopyTo(save, HeadstoneOffset(2));
        Headstone("04050000", 0x00, 0x09, 0x01, 0x02, 0x03, 0x04).CopyTo(save, HeadstoneOffset(3));
        Headstone("01010000", 0x00, 0x00).CopyTo(save, HeadstoneOffset(4));
        return save;
    }
}

/// <summary>
/// Each test starts the program in a fresh home: settings under ~/.config, lists, exports and
/// backups under ~/Documents, and a shadPS4 folder with two saves.
/// </summary>
public abstract class AppTest
{
    protected static readonly string Home = Path.Combine(Path.GetTempPath(), "obsarex-tests-" + Environment.ProcessId);
    protected static string Documents => Path.Combine(Home, "Documents", "ObsaRex Custom Chalices");
    protected static string SettingsFile => Path.Combine(Home, ".config", "DorriLio", "appsettings.json");
    protected readonly string ShadPS4 = Path.Combine(Home, "shadPS4");
    protected string SaveFolder => Path.Combine(ShadPS4, "user", "savedata", "1000", "CUSA00900", "SPRJ0005");
    protected string Save0 => Path.Combine(SaveFolder, "userdata0000");
    protected string Save1 => Path.Combine(SaveFolder, "userdata0001");
    /// <summary>
    /// Every text the main window's status line has shown since the last StartAsync.
    /// </summary>
    protected static readonly List<string> StatusHistory = new();

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    protected AppTest()
    {
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllBytes(Save0, SaveFormat.Save());
        File.WriteAllBytes(Save1, SaveFormat.Save());
        TestFiles.NextPicks.Clear();
        WriteSettings(new AppSettings { LastShadPS4FolderPath = ShadPS4 });
    }

    protected static void WriteSettings(AppSettings settings)
    {
        ConfigurationManager.SaveSettings(settings);
        BackupManager.RefreshSettings();
        LocalService.RefreshSettings();
    }

    /// <summary>
    /// Starts the main window as App does and waits until its saves are listed; with a save
    /// index, that save is picked and its first headstone shown.
    /// </summary>
    protected async Task<MainWindow> StartAsync(int? save = 0)
    {
        var window = new MainWindow();
        StatusHistory.Clear();
        Find<TextBlock>(window, "StatusTextBlock").PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) StatusHistory.Add((string)e.NewValue!);
        };
        window.Show();
        await WaitUntil(() => StatusHistory.Any(s => s.Contains("Found") || s.Contains("Please select") || s.Contains("Error")));
        if (save is int index)
        {
            Find<ComboBox>(window, "DiscoveredSaveFilesComboBox").SelectedIndex = index;
            await WaitUntil(() => Status(window).Contains("Loaded data for Headstone 1"));
        }
        return window;
    }

    protected static T Find<T>(Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException(name + " not found");

    /// <summary>
    /// The current value of a headstone property as the ADVANCED tab shows it, e.g. "01 05 00 00".
    /// </summary>
    protected static string Value(MainWindow window, string property) =>
        window.HeadstonePropertyEditors.Single(p => p.Property.Name == property).CurrentValueHex;

    protected static string Status(Window window) => Find<TextBlock>(window, "StatusTextBlock").Text ?? "";

    /// <summary>
    /// Clicks like a user does: through the button's automation peer, which refuses a disabled
    /// button.
    /// </summary>
    protected static void Click(Button button)
    {
        var peer = (IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button);
        peer.Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    protected static void Click(Window window, string name) => Click(Find<Button>(window, name));

    /// <summary>
    /// Sets the text and lets the TextChanged handlers, which the box raises later, run.
    /// </summary>
    protected static void Type(TextBox textBox, string text)
    {
        textBox.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Clicks the button with this caption in the topmost window that owner has opened.
    /// </summary>
    protected static async Task ClickInDialogAsync(Window owner, string caption)
    {
        Window? dialog = null;
        await WaitUntil(() => (dialog = owner.OwnedWindows.LastOrDefault()) != null);
        await WaitUntil(() => dialog!.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == caption));
        Click(dialog!.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == caption));
    }

    protected static async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var start = DateTime.Now;
        while (!condition())
        {
            if ((DateTime.Now - start).TotalMilliseconds > timeoutMs) throw new TimeoutException("Condition not met in time; status history: " + string.Join(" | ", StatusHistory));
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    protected static byte[] HeadstoneInFile(string path, int index) =>
        File.ReadAllBytes(path)[SaveFormat.HeadstoneOffset(index)..(SaveFormat.HeadstoneOffset(index) + 125)];
}
