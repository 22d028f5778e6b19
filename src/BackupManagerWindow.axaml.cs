/*
 * Provides an Avalonia window for listing, creating, restoring, deleting and exporting backups of
 * one save file, with the actual file work done by the static BackupManager methods. The window
 * keeps the save file path given to it, loads the backup list from BackupManager.GetAllBackups
 * into both a private collection and the list box, and re-derives which buttons are enabled from
 * that list and from whether the save file exists. Each action handler checks its preconditions,
 * asks the user through a dialog or file picker, awaits the BackupManager call, reloads the list
 * and then shows the returned message in the status line.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace DorriLio.AvaloniaGUI
{
    public partial class BackupManagerWindow : Window
    {
        /// <summary>
        /// Holds the same BackupInfo objects that are added to BackupListBox.Items; only its Count
        /// is read, to decide which buttons are enabled.
        /// </summary>
        private ObservableCollection<BackupInfo> _backups = new ObservableCollection<BackupInfo>();
        /// <summary>
        /// Stays null when the parameterless constructor is used, which leaves Create and Restore
        /// disabled.
        /// </summary>
        private string _currentSaveFilePath;

        public BackupManagerWindow()
        {
            InitializeComponent();
            // No save path is set here, so the close-button handler and the first list load are
            // not set up by this constructor; OnOpened still loads the list when the window is
            // shown.
            InitializeControls();
        }

        public BackupManagerWindow(string saveFilePath)
        {
            InitializeComponent();
            _currentSaveFilePath = saveFilePath;
            
            // Update the current savefile display
            if (!string.IsNullOrEmpty(_currentSaveFilePath) && File.Exists(_currentSaveFilePath))
            {
                // Shows only the name part, so a path such as C:\saves\slot1.sav shows as
                // slot1.sav; if the file is missing, the text block keeps its default text.
                CurrentSavefileTextBlock.Text = System.IO.Path.GetFileName(_currentSaveFilePath);
            }

            InitializeControls();
            // OnOpened reloads the list again when the window is shown, so the list is read once
            // here and once on open.
            RefreshBackupsList();
            
            // Add handler for the top close button
            TopCloseButton.Click += (s, e) => Close();
        }

        /// <summary>
        /// Wires the bottom buttons and sets their first enabled states; both constructors call it
        /// once, so handlers are attached only once per window.
        /// </summary>
        private void InitializeControls()
        {
            // Set up button event handlers
            CreateBackupButton.Click += CreateBackupButton_Click;
            RestoreBackupButton.Click += RestoreBackupButton_Click;
            DeleteBackupButton.Click += DeleteBackupButton_Click;
            ExportBackupButton.Click += ExportBackupButton_Click;
            RefreshButton.Click += RefreshButton_Click;
            CloseButton.Click += (s, e) => Close();
            
            // Initialize button states
            UpdateButtonStates();
        }

        private void RefreshBackupsList()
        {
            // Both the collection and the list box are cleared before loading, so repeated
            // refreshes replace the list rather than appending duplicates.
            _backups.Clear();
            BackupListBox.Items.Clear();
            
            List<BackupInfo> backups = BackupManager.GetAllBackups();
            foreach (BackupInfo backup in backups)
            {
                _backups.Add(backup);
                BackupListBox.Items.Add(backup);
            }
            
            // Later actions overwrite this message with their own result, which is why they reload
            // the list before showing it.
            UpdateStatus($"Found {_backups.Count} backups.");
            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            // The file is checked on disk each time, so a save file deleted after opening turns
            // Create and Restore off at the next refresh.
            bool hasCurrentSave = !string.IsNullOrEmpty(_currentSaveFilePath) && File.Exists(_currentSaveFilePath);
            // Example: with no save file and three backups, Restore and Create are disabled while
            // Delete and Export stay enabled.
            bool hasBackups = _backups.Count > 0;
            
            // Restore requires both a current save file and at least one backup
            RestoreBackupButton.IsEnabled = hasBackups && hasCurrentSave;
            
            // Delete and export only require at least one backup
            DeleteBackupButton.IsEnabled = hasBackups;
            ExportBackupButton.IsEnabled = hasBackups;
            
            // Create backup requires a current save file
            CreateBackupButton.IsEnabled = hasCurrentSave;
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        private async void CreateBackupButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the check behind the button's enabled state, because the file may have
            // vanished since the last refresh.
            if (string.IsNullOrEmpty(_currentSaveFilePath) || !File.Exists(_currentSaveFilePath))
            {
                UpdateStatus("Error: No valid save file selected.");
                return;
            }

            // Show a simple dialog to get backup name and notes
            var dialog = new Window
            {
                Title = "Create Backup",
                Width = 400,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
                Foreground = Brushes.White,
                CanResize = false
            };

            var nameTextBox = new TextBox
            {
                Watermark = "Backup name (optional)",
                Width = 350,
                Margin = new Avalonia.Thickness(0, 0, 0, 10)
            };

            var notesTextBox = new TextBox
            {
                Watermark = "Notes (optional)",
                AcceptsReturn = true,
                Height = 100,
                Width = 350,
                Margin = new Avalonia.Thickness(0, 0, 0, 10)
            };

            var okButton = new Button
            {
                Content = "CREATE",
                MinWidth = 100,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 15, 5, 0)
            };

            var cancelButton = new Button
            {
                Content = "CANCEL",
                MinWidth = 100,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(5, 15, 0, 0)
            };

            // Create a horizontal stack panel to hold both buttons centered
            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 10
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            var panel = new StackPanel
            {
                Spacing = 10,
                Width = 350,
                Margin = new Avalonia.Thickness(20)
            };

            panel.Children.Add(new TextBlock { Text = "Name:", FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Avalonia.Thickness(0, 5, 0, 0) });
            panel.Children.Add(nameTextBox);
            panel.Children.Add(new TextBlock { Text = "Notes:", FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Avalonia.Thickness(0, 5, 0, 0) });
            panel.Children.Add(notesTextBox);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;

            // Filled only by the CREATE handler, so they stay null when the dialog is cancelled or
            // closed.
            string customName = null;
            string notes = null;
            // CREATE and CANCEL complete this task; closing the dialog any other way cancels.
            var tcs = new TaskCompletionSource<bool>();
            // TrySetResult does nothing if a button already set the result, so the Close call made
            // by either button does not change the outcome.
            dialog.Closed += (s, args) => tcs.TrySetResult(false);

            okButton.Click += (s, args) =>
            {
                customName = nameTextBox.Text;
                notes = notesTextBox.Text;
                tcs.SetResult(true);
                dialog.Close();
            };

            cancelButton.Click += (s, args) =>
            {
                tcs.SetResult(false);
                dialog.Close();
            };

            // This returns when the dialog closes, after a button or the Closed handler has set the
            // task result.
            await dialog.ShowDialog(this);

            if (await tcs.Task)
            {
                UpdateStatus("Creating backup...");
                // An empty text box can yield null Text, so the fallbacks pass empty strings
                // instead.
                string result = await BackupManager.CreateBackupAsync(_currentSaveFilePath, customName ?? "", notes ?? "");
                // The list is reloaded first, so its "Found N backups." does not replace the result.
                RefreshBackupsList();
                UpdateStatus(result);
            }
        }

        private async void RestoreBackupButton_Click(object sender, RoutedEventArgs e)
        {
            // A null selection, or an item that is not a BackupInfo, stops here before any dialog
            // is shown.
            var selectedBackup = BackupListBox.SelectedItem as BackupInfo;
            if (selectedBackup == null)
            {
                UpdateStatus("Please select a backup to restore.");
                return;
            }

            if (string.IsNullOrEmpty(_currentSaveFilePath) || !File.Exists(_currentSaveFilePath))
            {
                UpdateStatus("Error: No valid save file selected.");
                return;
            }

            // Create a confirmation dialog with a message and buttons
            var messageDialog = new SimpleMessageDialog(
                "Confirm Restore", 
                $"Are you sure you want to restore the backup:\n\n{selectedBackup.DisplayName}?\n\n" +
                "WARNING: This will overwrite your current save file! A backup of your current save will be created first.");
                
            // Stays false unless the Restore callback runs, so closing the dialog by any other
            // route skips the restore.
            bool confirmRestore = false;
            messageDialog.AddButton("Restore", () => {
                confirmRestore = true;
            });
            messageDialog.AddButton("Cancel", () => {
                confirmRestore = false;
            });

            await messageDialog.ShowDialog(this);

            if (confirmRestore)
            {
                UpdateStatus("Restoring backup...");
                // The path is the one checked just above; the window does not re-check the file
                // between the dialog and this call.
                var result = await BackupManager.RestoreBackupAsync(_currentSaveFilePath, selectedBackup);
                // The list is reloaded first, so its "Found N backups." does not replace the result.
                RefreshBackupsList();
                UpdateStatus(result);
            }
        }

        private async void DeleteBackupButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackup = BackupListBox.SelectedItem as BackupInfo;
            if (selectedBackup == null)
            {
                UpdateStatus("Please select a backup to delete.");
                return;
            }

            // Create a confirmation dialog with a message and buttons
            var messageDialog = new SimpleMessageDialog(
                "Confirm Delete", 
                $"Are you sure you want to delete the backup:\n\n{selectedBackup.DisplayName}?\n\nThis action cannot be undone!");
                
            // Same pattern as restore: only the Delete callback sets the flag, so closing the
            // dialog another way leaves the backup untouched.
            bool confirmDelete = false;
            messageDialog.AddButton("Delete", () => {
                confirmDelete = true;
            });
            messageDialog.AddButton("Cancel", () => {
                confirmDelete = false;
            });

            await messageDialog.ShowDialog(this);

            if (confirmDelete)
            {
                UpdateStatus("Deleting backup...");
                // The selected item is captured before the dialog, so the backup deleted is the
                // one named in the message even if the selection changes meanwhile.
                var result = await BackupManager.DeleteBackupAsync(selectedBackup);
                // The list is reloaded first, so its "Found N backups." does not replace the result.
                RefreshBackupsList();
                UpdateStatus(result);
            }
        }

        private async void ExportBackupButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackup = BackupListBox.SelectedItem as BackupInfo;
            if (selectedBackup == null)
            {
                UpdateStatus("Please select a backup to export.");
                return;
            }

            var options = new FilePickerSaveOptions
            {
                Title = "Export Backup",
                SuggestedFileName = $"backup_{selectedBackup.CreationDate:yyyyMMdd_HHmmss}.zip"
            };

            // A null result means the user cancelled the picker, and nothing is exported.
            var result = await StorageProvider.SaveFilePickerAsync(options);
            if (result != null)
            {
                UpdateStatus("Exporting backup...");
                // LocalPath turns the picked item's file URI into a plain file system path; the
                // backup is copied into the folder the user picked the file in.
                var exportResult = await BackupManager.ExportBackupAsync(selectedBackup, Path.GetDirectoryName(result.Path.LocalPath)!);
                UpdateStatus(exportResult);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshBackupsList();
        }
        
        /// <summary>
        /// Runs each time the window is shown, so the list is current even when the parameterless
        /// constructor was used.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            
            // Refresh backups when window opens
            RefreshBackupsList();
        }
        
        /// <summary>
        /// Only a left-button press starts the drag; BeginMoveDrag hands the move to the platform's
        /// window dragging for as long as the button is held.
        /// </summary>
        private void WindowTitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}
