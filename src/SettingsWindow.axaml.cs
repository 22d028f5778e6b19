/*
 * Dialog for editing backup settings on an AppSettings instance and opening related folders. The
 * settings constructor fills the backup-folder text box and checkbox and attaches every button
 * handler; the parameterless one does neither. Picking a folder only changes the in-memory
 * _backupDir. Save copies it and the checkbox into the settings, persists them through
 * ConfigurationManager, tells BackupManager and LocalService to refresh, then closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Input;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics;

namespace DorriLio.AvaloniaGUI;

public partial class SettingsWindow : Window
{
    private AppSettings _settings;
    /// <summary>
    /// Working copy of the backup folder; it reaches _settings only when Save is clicked.
    /// </summary>
    private string _backupDir;

    public SettingsWindow()
    {
        InitializeComponent();
        _settings = new AppSettings();
        _backupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backups");
    }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // The fallback applies only when CustomBackupDirectory is null; an empty string is kept as
        // is.
        _backupDir = _settings.CustomBackupDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ObsaRex Custom Chalices", "Backups"
        );
        
        BackupDirTextBox.Text = _backupDir;
        AutoBackupCheckBox.IsChecked = _settings.AutoBackupEnabled;
        
        // Handlers are attached here in code, so a window built with the parameterless constructor
        // has buttons that do nothing.
        SaveSettingsButton.Click += SaveSettingsButton_Click;
        CancelButton.Click += (s, e) => Close();
        ChangeBackupDirButton.Click += ChangeBackupDirButton_Click;
        OpenBackupManagerButton.Click += OpenBackupManagerButton_Click;
        OpenConfigFolderButton.Click += OpenConfigFolderButton_Click;
        OpenLocalDungeonsButton.Click += OpenLocalDungeonsButton_Click;
        TopCloseButton.Click += (s, e) => Close();
    }

    private void SaveSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        // Merge changes into the existing settings
        _settings.AutoBackupEnabled = AutoBackupCheckBox.IsChecked ?? false;
        // The folder is written even if unchanged, so after the first save the Documents default
        // becomes a stored custom value.
        _settings.CustomBackupDirectory = _backupDir;
        _settings.LastConfigUpdate = DateTime.Now; // Update timestamp
        
        // Save and close
        ConfigurationManager.SaveSettings(_settings);
        BackupManager.RefreshSettings();
        LocalService.RefreshSettings();
        Close();
    }

    /// <summary>
    /// Because this is async void, an exception from the folder picker is not caught by any caller.
    /// </summary>
    private async void ChangeBackupDirButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = GetTopLevel(this);
        // A window not attached to a top level has no storage provider, so nothing happens.
        if (topLevel == null) return;

        var options = new FolderPickerOpenOptions
        {
            Title = "Select Backup Directory",
            AllowMultiple = false
        };

        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
        // Null or empty results, as when the picker is cancelled, fail this test and keep the
        // previous folder.
        if (result?.Count > 0)
        {
            // LocalPath turns the picked file URI into a plain OS path for display and saving.
            _backupDir = result[0].Path.LocalPath;
            BackupDirTextBox.Text = _backupDir;
        }
    }
    /// <summary>
    /// Event handler for the OpenBackupManagerButton
    /// </summary>
    private void OpenBackupManagerButton_Click(object? sender, RoutedEventArgs e)
    {
        var backupManager = new BackupManagerWindow(_settings.LastSelectedIndividualSaveFilePath);
        // ShowDialog is not awaited, so this handler returns at once while the backup window stays
        // modal over this one.
        backupManager.ShowDialog(this);
    }

    /// <summary>
    /// Opens the configuration folder in the system's file explorer
    /// </summary>
    private void OpenConfigFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // On Windows this resolves under the roaming AppData folder, on Linux usually under
            // ~/.config.
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DorriLio");
            
            // Ensure directory exists
            Directory.CreateDirectory(configDir);
            
            // Open folder based on platform
            if (OperatingSystem.IsWindows())
            {
                // The argument-list overload passes the path as one argument, so spaces in it need
                // no quoting.
                Process.Start("explorer.exe", new[] { configDir });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", new[] { configDir });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { configDir });
            }
            else
            {
                // Fallback for other platforms
                Process.Start(new ProcessStartInfo
                {
                    FileName = configDir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            // Failures are only written to the console; the user sees no message.
            Console.WriteLine($"Failed to open config folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the local dungeons folder in the system's file explorer
    /// </summary>
    private void OpenLocalDungeonsButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Get the local dungeons directory from settings or use default
            string localDungeonsDir = _settings.LocalDungeonsDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ObsaRex Custom Chalices", "Local Collections");
            
            // Ensure directory exists
            Directory.CreateDirectory(localDungeonsDir);
            
            // Open folder based on platform
            if (OperatingSystem.IsWindows())
            {
                Process.Start("explorer.exe", new[] { localDungeonsDir });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", new[] { localDungeonsDir });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { localDungeonsDir });
            }
            else
            {
                // Fallback for other platforms
                Process.Start(new ProcessStartInfo
                {
                    FileName = localDungeonsDir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            // As with the config folder, errors are logged and otherwise ignored.
            Console.WriteLine($"Failed to open local dungeons folder: {ex.Message}");
        }
    }
    
    private void WindowTitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the drag, so other buttons on the title bar do nothing
        // here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
