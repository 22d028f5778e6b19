/*
 * A modal window that collects a dungeon name and a target local list, and can create a new empty
 * list through LocalService. ShowDialogAsync builds the dialog, fills the combo box with
 * LoadLocalLists, shows it modally, then reads the result properties once it closes. The
 * constructor finds the named controls, then hooks events, then title-bar dragging. Text changes,
 * list loads and save attempts all run ValidateInputs, which updates the status row and enables
 * Save only when the trimmed name has at least 3 characters and a list is selected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace DorriLio.AvaloniaGUI
{
    public partial class SaveCurrentDungeonDialog : Window
    {
        /// <summary>
        /// References to XAML-named controls, filled by InitializeControls; FindControl yields null
        /// for a missing name, so each use below checks for null first.
        /// </summary>
        private Grid _windowTitleBar;
        private Button _topCloseButton;
        private TextBox _dungeonNameTextBox;
        private ComboBox _listComboBox;
        private Button _newListButton;
        private Border _statusBorder;
        private TextBlock _statusIcon;
        private TextBlock _statusTextBlock;
        private Button _cancelButton;
        private Button _saveButton;

        /// <summary>
        /// Set only by SaveButton_Click after validation passes; left null when the dialog is
        /// closed without saving.
        /// </summary>
        public string SelectedDungeonName { get; private set; }
        public string SelectedListName { get; private set; }
        public bool SaveClicked { get; private set; }

        // Local lists for the combo box
        public ObservableCollection<LocalDungeonList> LocalLists { get; } = new ObservableCollection<LocalDungeonList>();

        public SaveCurrentDungeonDialog()
        {
            // InitializeComponent must run first so FindControl can locate the named controls, and
            // InitializeEvents needs the fields that InitializeControls assigns.
            InitializeComponent();
            InitializeControls();
            InitializeEvents();
            InitializeWindowMoving();
        }

        private void InitializeControls()
        {
            // Find controls by name using Avalonia's FindControl
            _windowTitleBar = this.FindControl<Grid>("WindowTitleBar");
            _topCloseButton = this.FindControl<Button>("TopCloseButton");
            _dungeonNameTextBox = this.FindControl<TextBox>("DungeonNameTextBox");
            _listComboBox = this.FindControl<ComboBox>("ListComboBox");
            _newListButton = this.FindControl<Button>("NewListButton");
            _statusBorder = this.FindControl<Border>("StatusBorder");
            _statusIcon = this.FindControl<TextBlock>("StatusIcon");
            _statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock");
            _cancelButton = this.FindControl<Button>("CancelButton");
            _saveButton = this.FindControl<Button>("SaveButton");

            // Bind ComboBox
            if (_listComboBox != null)
                _listComboBox.ItemsSource = LocalLists;

            // Initial validation
            ValidateInputs();
        }

        private void InitializeEvents()
        {
            // The top close button and the Cancel button share CloseDialog, so both report that no
            // save happened.
            if (_topCloseButton != null)
                _topCloseButton.Click += CloseDialog;

            if (_dungeonNameTextBox != null)
                _dungeonNameTextBox.TextChanged += DungeonNameTextBox_TextChanged;

            if (_newListButton != null)
                _newListButton.Click += NewListButton_Click;

            if (_cancelButton != null)
                _cancelButton.Click += CloseDialog;

            if (_saveButton != null)
                _saveButton.Click += SaveButton_Click;
        }

        private void InitializeWindowMoving()
        {
            if (_windowTitleBar != null)
            {
                _windowTitleBar.PointerPressed += WindowTitleBar_PointerPressed;
            }
        }

        private void WindowTitleBar_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only a left-button press starts the move, so other buttons pressed on the title bar
            // do not drag the window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void DungeonNameTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            ValidateInputs();
        }

        /// <summary>
        /// The list name comes from the current time, so a click at 14:05:09 creates "New List
        /// 14:05:09".
        /// </summary>
        private async void NewListButton_Click(object? sender, RoutedEventArgs e)
        {
            // Create a new list inline without showing another dialog
            string newListName = $"New List {DateTime.Now:HH:mm:ss}";

            var newList = new LocalDungeonList
            {
                Name = newListName,
                Dungeons = new System.Collections.Generic.List<LocalDungeonItem>()
            };

            await LocalService.SaveListAsync(newList);
            // Reloading makes the new list appear in the combo box; LoadLocalLists first selects
            // index 0, and the step below replaces that with the new list by name.
            await LoadLocalLists();

            // Auto-select the new list
            if (_listComboBox != null)
                _listComboBox.SelectedItem = LocalLists.FirstOrDefault(l => l.Name == newListName);
        }

        private void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            // The check runs again here, so Save only stores values that pass the same rules that
            // enable the button.
            if (ValidateInputs())
            {
                // The stored name is trimmed, matching the value ValidateInputs measured.
                SelectedDungeonName = _dungeonNameTextBox?.Text?.Trim();
                SelectedListName = (_listComboBox?.SelectedItem as LocalDungeonList)?.Name;
                SaveClicked = true;
                Close();
            }
        }

        private void CloseDialog(object? sender, RoutedEventArgs e)
        {
            SaveClicked = false;
            Close();
        }

        private bool ValidateInputs()
        {
            // Trimming first means "  ab  " counts as "ab", which has length 2 and so fails the
            // 3-character rule.
            string dungeonName = _dungeonNameTextBox?.Text?.Trim();
            bool isValid = !string.IsNullOrEmpty(dungeonName) &&
                           dungeonName.Length >= 3 &&
                           _listComboBox?.SelectedItem != null;

            // Update UI based on validation
            if (_statusIcon != null && _statusTextBlock != null && _saveButton != null)
            {
                if (isValid)
                {
                    _statusIcon.Text = "✓";
                    _statusIcon.Foreground = Avalonia.Media.Brushes.Green;
                    _statusTextBlock.Text = "Ready to save";
                    _statusTextBlock.Foreground = Avalonia.Media.Brushes.Green;
                }
                else if (string.IsNullOrEmpty(dungeonName) || dungeonName.Length < 3)
                {
                    _statusIcon.Text = "⚠";
                    _statusIcon.Foreground = Avalonia.Media.Brushes.Orange;
                    _statusTextBlock.Text = "Enter a name (3+ characters)";
                    _statusTextBlock.Foreground = Avalonia.Media.Brushes.Orange;
                }
                else if (_listComboBox?.SelectedItem == null)
                {
                    _statusIcon.Text = "⚠";
                    _statusIcon.Foreground = Avalonia.Media.Brushes.Orange;
                    _statusTextBlock.Text = "Select a list to save to";
                    _statusTextBlock.Foreground = Avalonia.Media.Brushes.Orange;
                }

                // The status row and the Save button are updated only when all three controls were
                // found, but the result is still returned either way.
                _saveButton.IsEnabled = isValid;
            }

            return isValid;
        }

        /// <summary>
        /// Clears and refills the bound collection, so the dropdown shows exactly the lists the
        /// service returns; when at least one exists, the first is selected.
        /// </summary>
        public async Task LoadLocalLists()
        {
            var lists = await LocalService.GetAvailableListsAsync();
            LocalLists.Clear();
            foreach (var list in lists)
            {
                LocalLists.Add(list);
            }

            // Auto-select first list if available
            if (LocalLists.Count > 0 && _listComboBox != null)
                _listComboBox.SelectedIndex = 0;

            // Validation runs again because a list may now be selected, which can enable Save.
            ValidateInputs();
        }

        public static async Task<(string dungeonName, string listName)> ShowDialogAsync(Window owner)
        {
            var dialog = new SaveCurrentDungeonDialog();
            await dialog.LoadLocalLists();

            // Awaiting ShowDialog resumes only after the window closes, so SaveClicked and the
            // selected names are final here.
            await dialog.ShowDialog(owner);

            if (dialog.SaveClicked)
            {
                return (dialog.SelectedDungeonName, dialog.SelectedListName);
            }

            // Both values are null whenever the dialog closed without a successful save.
            return (null, null);
        }
    }
}
