/*
 * Shows a modal Avalonia window where the user types a fixed-length hex value for a named
 * property, then returns that value to the caller. ShowDialogAsync builds the dialog from the
 * property name, the current value and a byte count, waits for it to close, and then reads
 * WasApplied and NewHexValue. Each text change reruns ValidateInput, which strips whitespace,
 * uppercases, checks length and characters, and enables Apply only for a complete value.
 * ApplyChanges repeats that check before storing the value and closing. If the window closes any
 * other way, WasApplied stays false and NewHexValue stays empty.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Linq;

namespace DorriLio.AvaloniaGUI
{
    public partial class HexEditDialog : Window
    {
        public string PropertyName { get; private set; } = "";
        public string CurrentHexValue { get; private set; } = "";
        /// <summary>
        /// Counts bytes, so the input needs twice as many hex characters; for example, 4 bytes
        /// means 8 characters.
        /// </summary>
        public int ExpectedLength { get; private set; }
        public string NewHexValue { get; private set; } = "";
        public bool WasApplied { get; private set; }

        /// <summary>
        /// Wires the handlers but does not run SetupDialog, so the title, current value and hint
        /// are not filled in.
        /// </summary>
        public HexEditDialog()
        {
            InitializeComponent();
            SetupEventHandlers();
        }

        public HexEditDialog(string propertyName, string currentHexValue, int expectedLength)
        {
            InitializeComponent();
            PropertyName = propertyName;
            CurrentHexValue = currentHexValue;
            ExpectedLength = expectedLength;
            WasApplied = false;
            // Must run after the three properties are assigned, because SetupDialog reads all of
            // them.
            SetupDialog();
            SetupEventHandlers();
        }

        private void SetupDialog()
        {
            Title = $"Edit {PropertyName}";
            
            CurrentValueTextBlock.Text = FormatHexValue(CurrentHexValue);
            
            // Matches the message ValidateInput shows for empty input, so the hint looks the same
            // before and after the user clears the box.
            UpdateValidationMessage($"Enter {ExpectedLength * 2} hex characters ({ExpectedLength} bytes)", true);
        }

        private void SetupEventHandlers()
        {
            TopCloseButton.Click += (s, e) => Close();
            
            CancelButton.Click += (s, e) => Close();
            
            ApplyButton.Click += ApplyButton_Click;
            
            HexInputTextBox.TextChanged += HexInputTextBox_TextChanged;

            HexInputTextBox.KeyDown += HexInputTextBox_KeyDown;

            HexInputTextBox.TextInput += HexInputTextBox_TextInput;

            // Focuses the box once it is attached, so typing goes straight into it when the window
            // opens.
            HexInputTextBox.AttachedToVisualTree += (s, e) => 
            {
                HexInputTextBox.Focus();
            };

            InitializeWindowMoving();
        }

        private void InitializeWindowMoving()
        {
            WindowTitleBar.PointerPressed += (sender, e) =>
            {
                // Only a left-button press on the custom title bar starts dragging the window.
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
        }

        private void HexInputTextBox_TextInput(object? sender, TextInputEventArgs e)
        {
            if (e.Text != null)
            {
                e.Text = e.Text.ToUpper();
            }
        }

        private void HexInputTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter applies only when the last validation enabled the button; ApplyChanges still
            // checks the text again.
            if (e.Key == Key.Enter && ApplyButton.IsEnabled)
            {
                ApplyChanges();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void HexInputTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            ValidateInput();
        }

        private void ValidateInput()
        {
            // Whitespace is dropped before checking, so "0A 1B" counts as 4 characters and passes
            // for a 2-byte value.
            var input = (HexInputTextBox.Text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray();
            var hexValue = new string(input).ToUpper();
            
            bool isValid = false;
            string message = "";
            var messageBrush = Brushes.Orange;

            if (string.IsNullOrEmpty(hexValue))
            {
                message = $"Enter {ExpectedLength * 2} hex characters ({ExpectedLength} bytes)";
                messageBrush = Brushes.LightBlue;
                PreviewPanel.IsVisible = false;
            }
            else if (hexValue.Length != ExpectedLength * 2)
            {
                message = $"Invalid length. Expected {ExpectedLength * 2} characters, got {hexValue.Length}";
                
                if (hexValue.All(c => "0123456789ABCDEF".Contains(c)) && hexValue.Length > 0)
                {
                    PreviewPanel.IsVisible = true;
                    PreviewTextBlock.Text = FormatHexValue(hexValue);
                }
                else
                {
                    PreviewPanel.IsVisible = false;
                }
            }
            else if (!hexValue.All(c => "0123456789ABCDEF".Contains(c)))
            {
                message = "Invalid characters. Only hex characters (0-9, A-F) allowed";
                PreviewPanel.IsVisible = false;
            }
            else
            {
                message = "Valid hex value ready to apply";
                messageBrush = Brushes.LightGreen;
                isValid = true;
                
                PreviewPanel.IsVisible = true;
                PreviewTextBlock.Text = FormatHexValue(hexValue);
            }

            ValidationTextBlock.Text = message;
            ValidationTextBlock.Foreground = messageBrush;
            
            ApplyButton.IsEnabled = isValid;
            // The button colour follows its enabled state: blue when valid, grey otherwise.
            ApplyButton.Background = isValid ? new SolidColorBrush(Color.Parse("#4A90E2")) : new SolidColorBrush(Color.Parse("#666666"));
        }

        private void ApplyButton_Click(object? sender, RoutedEventArgs e)
        {
            ApplyChanges();
        }

        private void ApplyChanges()
        {
            var input = (HexInputTextBox.Text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray();
            var hexValue = new string(input).ToUpper();
            
            // Uses the same length and character rules as ValidateInput, so neither Enter nor
            // Apply can store a partial or non-hex value.
            if (hexValue.Length == ExpectedLength * 2 && 
                hexValue.All(c => "0123456789ABCDEF".Contains(c)))
            {
                NewHexValue = hexValue;
                WasApplied = true;
                Close();
            }
        }

        /// <summary>
        /// Splits the whitespace-free text into pairs joined by spaces, with a single trailing
        /// character when the length is odd; for example, "0A1B2" becomes "0A 1B 2". Null or empty
        /// input returns an empty string.
        /// </summary>
        private string FormatHexValue(string? hexValue)
        {
            if (string.IsNullOrEmpty(hexValue))
                return "";

            var cleanHex = string.Concat(hexValue.Where(c => !char.IsWhiteSpace(c)));
            var formatted = "";
            
            for (int i = 0; i < cleanHex.Length; i += 2)
            {
                if (i > 0) formatted += " ";
                formatted += cleanHex.Substring(i, Math.Min(2, cleanHex.Length - i));
            }
            
            return formatted;
        }

        /// <summary>
        /// When isInfo is false, only the text changes and the current foreground is kept.
        /// </summary>
        private void UpdateValidationMessage(string message, bool isInfo = true)
        {
            ValidationTextBlock.Text = message;
            if (isInfo)
            {
                ValidationTextBlock.Foreground = Brushes.LightBlue;
            }
        }

        /// <summary>
        /// Awaits the modal close, then returns the flag and the stored value; the value is empty
        /// unless Apply succeeded.
        /// </summary>
        public static async System.Threading.Tasks.Task<(bool applied, string newHexValue)> ShowDialogAsync(
            Window owner, 
            string propertyName, 
            string currentHexValue, 
            int expectedLength)
        {
            var dialog = new HexEditDialog(propertyName, currentHexValue, expectedLength);
            await dialog.ShowDialog(owner);
            return (dialog.WasApplied, dialog.NewHexValue);
        }
    }
}
