/*
 * A window that collects a dungeon name and a target list for saving a 125-byte headstone record.
 * The constructor checks the record once, for length and for an exact byte match against the
 * existing dungeons, and sets _isDataValid. Every edit to the name then re-runs the name checks,
 * which alone turn Save on or off. The list combo box fills asynchronously, and the new-list
 * button saves an empty list, reloads and selects it. Save closes the window with a SaveResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace DorriLio.AvaloniaGUI;

public partial class SimpleDungeonExportDialog : Window
{
    /// <summary>
    /// The raw record is only measured and compared here, never changed.
    /// </summary>
    private readonly byte[] _headstoneData;
    /// <summary>
    /// Supplied by the caller and used for two duplicate checks: on the record's bytes and on the
    /// dungeon name.
    /// </summary>
    private readonly List<LocalDungeonItem> _existingDungeons;
    /// <summary>
    /// False while the headstone data is refused, so no name can enable Save.
    /// </summary>
    private bool _isDataValid;
    private TextBox _nameTextBox = null!;
    private ComboBox _listComboBox = null!;
    private Button _newListButton = null!;
    private TextBlock _statusTextBlock = null!;
    private TextBlock _statusIcon = null!;
    private Button _saveButton = null!;
    
    /// <summary>
    /// Stays null unless Save is clicked; the same object is also passed to Close as the dialog
    /// result.
    /// </summary>
    public SaveResult? Result { get; private set; }
    
    /// <summary>
    /// Supplies a buffer of the required length and no existing dungeons, so the length and
    /// duplicate checks pass.
    /// </summary>
    public SimpleDungeonExportDialog() : this(new byte[125], new List<LocalDungeonItem>())
    {
        // This constructor is needed for XAML designer
    }
    
    public SimpleDungeonExportDialog(byte[] headstoneData, List<LocalDungeonItem> existingDungeons)
    {
        _headstoneData = headstoneData;
        _existingDungeons = existingDungeons;
        // Order matters: the controls must be loaded before they are looked up, and the fields
        // must be set before validation writes to them. ValidateHeadstoneData must run before
        // ValidateName, because ValidateName does nothing until _isDataValid is true.
        InitializeComponent();
        InitializeControls();
        _ = LoadAvailableLists();
        ValidateHeadstoneData();
        ValidateName(); // Initial validation
    }
    
    /// <summary>
    /// Replaced on each load and used to refuse a new list name that already exists.
    /// </summary>
    private List<LocalDungeonList> _availableLists = new();
    
    private void InitializeControls()
    {
        // The null-forgiving lookups mean a control name missing from the markup fails only later,
        // when the field is used.
        _nameTextBox = this.FindControl<TextBox>("NameTextBox")!;
        _listComboBox = this.FindControl<ComboBox>("ListComboBox")!;
        _newListButton = this.FindControl<Button>("NewListButton")!;
        _statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock")!;
        _statusIcon = this.FindControl<TextBlock>("StatusIcon")!;
        _saveButton = this.FindControl<Button>("SaveButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;
        var topCloseButton = this.FindControl<Button>("TopCloseButton")!;
        
        // Wire up validation
        _nameTextBox.TextChanged += NameTextBox_TextChanged;
        _newListButton.Click += NewListButton_Click;
        _saveButton.Click += SaveButton_Click;
        cancelButton.Click += (s, e) => Close();
        topCloseButton.Click += (s, e) => Close();
        
        // Initially disable save button until validation passes
        _saveButton.IsEnabled = false;
    }
    
    /// <summary>
    /// Only a left-button press starts moving the window.
    /// </summary>
    private void WindowTitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
    
    private void ValidateHeadstoneData()
    {
        // Any other length fails here, leaving _isDataValid false.
        if (_headstoneData.Length != 125)
        {
            ShowError($"Invalid data length: {_headstoneData.Length} bytes (need exactly 125 bytes)");
            _saveButton.IsEnabled = false;
            return;
        }
        
        // Each byte becomes two uppercase hex digits, so bytes 0x0A, 0xFF give "0AFF". The stored
        // HexBytes are joined the same way and compared ignoring case, so a stored "0aff" still
        // counts as a duplicate.
        var currentHexBytes = _headstoneData.Select(b => b.ToString("X2")).ToArray();
        var currentHex = string.Join("", currentHexBytes);
        
        // Check for exact duplicates
        var duplicate = _existingDungeons.FirstOrDefault(d => 
            string.Join("", d.HexBytes).Equals(currentHex, StringComparison.OrdinalIgnoreCase));
        
        if (duplicate != null)
        {
            ShowError($"This dungeon already exists as: '{duplicate.Name}'");
            _saveButton.IsEnabled = false;
            return;
        }
        
        // Success here does not enable Save; only ValidateName does that.
        ShowSuccess("Dungeon data is valid and unique");
        _isDataValid = true;
    }
    
    private void NameTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ValidateName();
    }
    
    private void ValidateName()
    {
        // Refused data keeps its message and Save stays disabled.
        if (!_isDataValid) return;

        // Checks run on the trimmed text, so "  ab  " becomes "ab" and fails the three-character
        // minimum.
        var name = _nameTextBox.Text?.Trim();
        
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("Name is required");
            _saveButton.IsEnabled = false;
            return;
        }
        
        // Together with the next check, this keeps the trimmed length within 3 to 50 characters.
        if (name.Length < 3)
        {
            ShowError("Name must be at least 3 characters");
            _saveButton.IsEnabled = false;
            return;
        }
        
        if (name.Length > 50)
        {
            ShowError("Name too long (max 50 characters)");
            _saveButton.IsEnabled = false;
            return;
        }
        
        // Check for name duplicates
        var nameDuplicate = _existingDungeons.FirstOrDefault(d => 
            d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        
        // The duplicate check comes before the character check, so a name that matches an existing
        // one and also holds bad characters is reported as a duplicate.
        if (nameDuplicate != null)
        {
            ShowError($"Name '{name}' already exists");
            _saveButton.IsEnabled = false;
            return;
        }
        
        // Check for invalid characters
        var invalidChars = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', '"', '|', '?', '*' });
        // The extra characters are added so they are refused on every platform, not only where the
        // platform list already contains them.
        if (name.Any(c => invalidChars.Contains(c)))
        {
            ShowError($"Name contains invalid characters");
            _saveButton.IsEnabled = false;
            return;
        }
        
        ShowSuccess($"Name '{name}' is available");
        _saveButton.IsEnabled = true;
    }
    
    /// <summary>
    /// The icon and the text share one colour; a new brush is made on each call.
    /// </summary>
    private void ShowError(string message)
    {
        _statusIcon.Text = "❌";
        _statusIcon.Foreground = new SolidColorBrush(Color.Parse("#F44336"));
        _statusTextBlock.Text = message;
        _statusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#F44336"));
    }
    
    private void ShowSuccess(string message)
    {
        _statusIcon.Text = "✅";
        _statusIcon.Foreground = new SolidColorBrush(Color.Parse("#10B981"));
        _statusTextBlock.Text = message;
        _statusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#10B981"));
    }
    
    private async Task LoadAvailableLists()
    {
        try
        {
            // The constructor does not await this, so construction goes on before the lists
            // arrive. Any exception is swallowed and leaves the combo box as it was.
            _availableLists = await LocalService.GetAvailableListsAsync();
            // Clearing first keeps a reload from adding the same lists twice.
            _listComboBox.Items.Clear();
            
            foreach (var list in _availableLists)
            {
                _listComboBox.Items.Add(list);
            }
            
            // Select the first list
            if (_availableLists.Count > 0)
            {
                // On a reload this resets the selection to the first list; the new-list handler
                // then moves it to the created list.
                _listComboBox.SelectedIndex = 0;
            }
        }
        catch (Exception)
        {
            // Continue with empty list
        }
    }
    
    /// <summary>
    /// Being async void, any exception from the save or the reload is not caught here.
    /// </summary>
    private async void NewListButton_Click(object? sender, RoutedEventArgs e)
    {
        // Simple input dialog for new list name
        var inputDialog = new Window
        {
            Title = "Create New List",
            Width = 400,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.Black
        };
        
        var panel = new StackPanel { Margin = new Avalonia.Thickness(20) };
        
        var label = new TextBlock 
        { 
            Text = "Enter a name for the new list:",
            Foreground = Brushes.White,
            Margin = new Avalonia.Thickness(0, 0, 0, 10)
        };
        
        var textBox = new TextBox 
        { 
            Watermark = "e.g., Farming Dungeons",
            Background = Brushes.DarkGray,
            Foreground = Brushes.White,
            Margin = new Avalonia.Thickness(0, 0, 0, 15)
        };
        
        var buttonPanel = new StackPanel 
        { 
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        
        var okButton = new Button 
        { 
            Content = "Create",
            Background = Brushes.Green,
            Foreground = Brushes.White,
            Margin = new Avalonia.Thickness(0, 0, 10, 0)
        };
        
        var cancelButton = new Button 
        { 
            Content = "Cancel",
            Background = Brushes.Gray,
            Foreground = Brushes.White
        };
        
        // Captured by the Create handler and set only when it accepts a name.
        string? result = null;
        
        okButton.Click += async (s, args) => 
        {
            var listName = textBox.Text?.Trim();
            // Input shorter than three characters after trimming is ignored without a message, and
            // the window stays open.
            if (!string.IsNullOrEmpty(listName) && listName.Length >= 3)
            {
                // Check if list already exists
                var existingList = _availableLists.Any(l => l.Name.Equals(listName, StringComparison.OrdinalIgnoreCase));
                // A duplicate shows an error over the input window and keeps it open so the name
                // can be changed.
                if (existingList)
                {
                    var errorDialog = new SimpleMessageDialog("Error", $"A list named '{listName}' already exists.");
                    errorDialog.AddButton("OK", () => { });
                    await errorDialog.ShowDialog(inputDialog);
                    return;
                }
                
                result = listName;
                inputDialog.Close();
            }
        };
        
        cancelButton.Click += (s, args) => 
        {
            inputDialog.Close();
        };
        
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        
        panel.Children.Add(label);
        panel.Children.Add(textBox);
        panel.Children.Add(buttonPanel);
        
        inputDialog.Content = panel;
        // Waits until the input window closes by any route; result stays null unless Create
        // accepted a name.
        await inputDialog.ShowDialog(this);
        
        if (!string.IsNullOrEmpty(result))
        {
            // Create the list
            var newList = new LocalDungeonList
            {
                Name = result,
                Dungeons = new List<LocalDungeonItem>()
            };
            
            // If the save fails, nothing is shown and the lists are not reloaded.
            var success = await LocalService.SaveListAsync(newList);
            if (success)
            {
                // Reload lists and select the new one
                await LoadAvailableLists();
                
                // Find and select the newly created list
                for (int i = 0; i < _listComboBox.Items.Count; i++)
                {
                    // This match is exact and case-sensitive, unlike the duplicate check in the
                    // Create handler.
                    if (_listComboBox.Items[i] is LocalDungeonList list && list.Name == result)
                    {
                        _listComboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Reached only while Save is enabled, which needs valid data and a valid name.
    /// </summary>
    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedList = _listComboBox.SelectedItem as LocalDungeonList;
        
        // The fallback list name is used when nothing is selected, for example after the lists
        // failed to load.
        Result = new SaveResult
        {
            DungeonName = _nameTextBox.Text?.Trim() ?? "",
            ListName = selectedList?.Name ?? "My Local Dungeons"
        };
        
        Close(Result);
    }
    
    /// <summary>
    /// A plain carrier for the trimmed dungeon name and the chosen list name.
    /// </summary>
    public class SaveResult
    {
        public string DungeonName { get; set; } = "";
        public string ListName { get; set; } = "";
    }
}
