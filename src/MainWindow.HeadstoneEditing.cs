/*
 * Loads one 125-byte headstone from the loaded save buffer into editor rows and combo boxes, and
 * writes the user's edits back into that buffer. PopulateHeadstonePropertyEditors slices each
 * property out of the headstone, wraps it in a view model and builds one row per property across
 * two toggled pages. Each row's EDIT button goes through UpdateSingleHeadstonePropertyAsync, while
 * ApplySharedHexButton_Click overwrites the headstone from a pasted block after a confirmation
 * dialog. Both write paths take the file position from GetSelectedHeadstoneBaseOffset, set
 * _isDataModified, enable the save and revert buttons and end with RefreshAllDataAfterApply. The
 * rite, enhancement and fourth-layer selectors map raw headstone bytes onto entries of their
 * option lists, and the fourth-layer pair shares and rebuilds the FourthLayerOptions collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading; 
using Avalonia;

namespace DorriLio.AvaloniaGUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Smartly selects a rite in a ComboBox based purely on the byte value in theByte index 7.
        /// </summary>
        private void SelectSmartRiteComboBox(ComboBox comboBox, IEnumerable<EnhancementItem> options, byte[] headstoneData, int riteSlotOffset)
        {
            // The check needs eight bytes from the slot start so that index riteSlotOffset + 7
            // exists. With a slot offset of 100 the array must hold at least 108 bytes; otherwise
            // the selection is left as it was.
            if (headstoneData.Length < riteSlotOffset + 8) return;

            // Rite selection is exclusively at consistent byteIndex 7
            byte riteByte = headstoneData[riteSlotOffset + 7];

            // Convert to display name
            string displayName = GetRiteDisplayNameFromByte(riteByte);
            
            // Find matching option by display name
            var matchingOption = options.FirstOrDefault(opt => opt.DisplayName == displayName);
            
            // Matching is by display name, not by the option's stored bytes, so each rite option's
            // DisplayName must equal the name that GetRiteDisplayNameFromByte produces for its
            // byte.
            if (matchingOption != null)
            {
                comboBox.SelectedItem = matchingOption;
                return;
            }

            // Fallback to None option
            var noneOption = options.FirstOrDefault(opt => opt.DisplayName == "None");
            // The None lookup is case-sensitive. If no option is named exactly None, the first
            // option is chosen, and with an empty option list the selection becomes null.
            comboBox.SelectedItem = noneOption ?? options.FirstOrDefault();
        }

        /// <summary>
        /// Decides whether the dungeon in this headstone has a fourth layer. It then either locks
        /// the status box at a single N/A entry, or rebuilds its Closed/Open entries for that
        /// dungeon and selects the one matching the status the reader detects. The box that is
        /// shown, filled and enabled is always the _fourthLayerStatusComboBox field, while the
        /// final selection in the fourth-layer branch is set on the comboBox argument.
        /// </summary>
        private void SelectSmartFourthLayerComboBox(ComboBox comboBox, IEnumerable<EnhancementItem> options, byte[] headstoneData)
        {
            // Check if fourth layer is possible for this dungeon
            bool isPossible = AvaloniaHeadstoneReader.IsFourthLayerPossibleForDungeon(headstoneData);
            
            // Set visibility
            _fourthLayerStatusComboBox.IsVisible = true;
            
            if (!isPossible)
            {
                // For dungeons without a fourth layer, show N/A and disable
                var naOption = new EnhancementItem("N/A", null);
                // FourthLayerOptions is shared with UpdateFourthLayerOptionsForDungeonType, so
                // clearing it here drops any Closed/Open entries left from a previously shown
                // headstone.
                FourthLayerOptions.Clear();
                FourthLayerOptions.Add(naOption);
                
                // Assigning null before the same collection makes the ComboBox rebind to the
                // rebuilt list instead of keeping its previous items.
                _fourthLayerStatusComboBox.ItemsSource = null;
                _fourthLayerStatusComboBox.ItemsSource = FourthLayerOptions;
                // The N/A entry carries no bytes, and disabling the box keeps a status from being
                // picked for a dungeon without a fourth layer.
                _fourthLayerStatusComboBox.SelectedItem = naOption;
                _fourthLayerStatusComboBox.IsEnabled = false;
                
                return;
            }
            else
            {
                // For fourth layer dungeons, enable and populate with Open/Closed options
                _fourthLayerStatusComboBox.IsEnabled = true;
                // This rebuilds FourthLayerOptions with dungeon-specific Closed and Open entries.
                // If the reader has no byte pair for the dungeon, it returns early and the list
                // keeps whatever entries it already held.
                UpdateFourthLayerOptionsForDungeonType(headstoneData);
            }
            
            // Detect current status
            string detectedStatus = AvaloniaHeadstoneReader.DetectFourthLayerStatus(headstoneData);

            // Find matching option
            var matchingOption = FourthLayerOptions.FirstOrDefault(opt => opt.DisplayName == detectedStatus);
            
            // The match compares the detected status string against DisplayName, so it succeeds
            // only for the names that the option list currently holds, such as Closed and Open.
            if (matchingOption != null)
            {
                comboBox.SelectedItem = matchingOption;
                return;
            }
            
            // Default to Closed if no match found
            var closedOption = FourthLayerOptions.FirstOrDefault(opt => opt.DisplayName == "Closed");
            // The fallback reads FourthLayerOptions rather than the options argument, so the
            // selection is drawn from the list just rebuilt above.
            comboBox.SelectedItem = closedOption ?? FourthLayerOptions.FirstOrDefault();
        }

        /// <summary>
        /// Reads the dungeon ID from bytes 16 to 19 of the headstone and replaces
        /// FourthLayerOptions with a Closed and an Open entry. Their values are built from the
        /// closed and open bytes the reader returns for that ID. The caller must pass at least 20
        /// bytes.
        /// </summary>
        private void UpdateFourthLayerOptionsForDungeonType(byte[] headstoneData)
        {
            // Get dungeon ID
            byte[] dungeonIdBytes = new byte[4];
            Array.Copy(headstoneData, 16, dungeonIdBytes, 0, 4);
            // The ID becomes an uppercase hex string with the dashes removed, so bytes 0A 1B 2C 3D
            // give the lookup key 0A1B2C3D.
            string dungeonId = BitConverter.ToString(dungeonIdBytes).Replace("-", "");
            
            // Get the correct byte values for this dungeon
            var bytes = AvaloniaHeadstoneReader.GetFourthLayerBytesForDungeon(dungeonId);
            
            // A null result or a false first element leaves both the options and the ComboBox
            // untouched.
            if (!bytes.HasValue || !bytes.Value.Item1)
                return;
                
            // The first element is only the availability flag checked above, so it is discarded
            // here.
            var (_, openByte, closedByte) = bytes.Value;
            
            // Update options
            FourthLayerOptions.Clear();
            // Closed is added first, so it sits at index 0 and is what FirstOrDefault returns when
            // no named match is found.
            FourthLayerOptions.Add(new EnhancementItem("Closed", AvaloniaHeadstoneReader.CreateFourthLayerBytes(closedByte)));
            FourthLayerOptions.Add(new EnhancementItem("Open", AvaloniaHeadstoneReader.CreateFourthLayerBytes(openByte)));
            
            // Update ComboBox
            _fourthLayerStatusComboBox.ItemsSource = null;
            // As in the N/A branch, the null assignment just before makes the box pick up the
            // replaced entries.
            _fourthLayerStatusComboBox.ItemsSource = FourthLayerOptions;
        }

        /// <summary>
        /// Selects the option whose stored bytes equal the headstone bytes at the given offset and
        /// length, falling back to an entry named None or None / Default. Unlike the rite selector,
        /// it compares raw byte sequences, so an option matches only when its Value has exactly
        /// length bytes with identical content.
        /// </summary>
        private void SelectEnhancementComboBox(ComboBox comboBox, IEnumerable<EnhancementItem> options, byte[] headstoneData, int offsetWithinHeadstone, int length)
        {
            // A range running past the end of the headstone leaves the current selection
            // unchanged. For a 125-byte headstone, offset 120 with length 8 is rejected because
            // 128 exceeds 125.
            if (offsetWithinHeadstone + length > headstoneData.Length) return;
            
            var currentBytes = new byte[length];
            Array.Copy(headstoneData, offsetWithinHeadstone, currentBytes, 0, length);

            // exactly matching value sequence
            var matchingOption = options.FirstOrDefault(opt => opt.Value != null && opt.Value.SequenceEqual(currentBytes));

            // Options with a null Value, such as an N/A entry, can never match here.
            if (matchingOption != null)
            {
                comboBox.SelectedItem = matchingOption;
                return;
            }

            // Fallback to None
            var noneOption = options.FirstOrDefault(opt => opt.DisplayName.Equals("None", StringComparison.OrdinalIgnoreCase) || opt.DisplayName.Equals("None / Default", StringComparison.OrdinalIgnoreCase));
            // Both fallback names are compared ignoring case. With no such entry the first option
            // is chosen, and an empty list clears the selection.
            comboBox.SelectedItem = noneOption ?? (options.Any() ? options.First() : null);
        }

        /// <summary>
        /// Rebuilds the property view models and both pages of rows from a 125-byte headstone. Each
        /// property in AvaloniaHeadstoneReader.Properties that fits within the headstone gets a
        /// view model holding its current bytes as spaced hex and a one-based index. That view
        /// model is added to HeadstonePropertyEditors and gets a row on page 1 if it is among the
        /// first eight, otherwise on page 2. Navigation is reset to page 1 on every call.
        /// </summary>
        private void PopulateHeadstonePropertyEditors(byte[] headstoneData)
        {
            // Only an array of exactly 125 bytes is accepted. Null or any other size reports an
            // error and leaves the previous rows and view models in place.
            if (headstoneData == null || headstoneData.Length != 125)
            {
                UpdateStatus("Error: Invalid headstone data size.");
                return;
            }

            // Clear existing properties
            HeadstonePropertyEditors.Clear();

            // Get controls
            var page1 = this.FindControl<ScrollViewer>("PropertiesPage1");
            var page2 = this.FindControl<ScrollViewer>("PropertiesPage2");
            var prevButton = this.FindControl<Button>("PrevPageButton");
            var nextButton = this.FindControl<Button>("NextPageButton");
            var pageIndicator = this.FindControl<TextBlock>("PageIndicatorTextBlock");

            // Get stack panels from scroll viewers
            var page1Panel = page1?.Content as StackPanel;
            // Rows go into the StackPanel each ScrollViewer holds as its content. If that content
            // is not a StackPanel, the rows are still built but not shown.
            var page2Panel = page2?.Content as StackPanel;

            // Clear existing
            if (page1Panel?.Children != null)
                page1Panel.Children.Clear();
            
            if (page2Panel?.Children != null)
                page2Panel.Children.Clear();

            // Setup navigation buttons
            if (prevButton != null && nextButton != null && page1 != null 
                && page2 != null && pageIndicator != null)
            {
                // Remove any existing handlers to prevent duplicates
                prevButton.Click -= PrevPageButton_Click;
                // Removing a handler that is not attached does nothing, so unsubscribing first
                // keeps each button at a single Click handler however often the editors are
                // rebuilt.
                nextButton.Click -= NextPageButton_Click;
                
                // Add click handlers
                prevButton.Click += PrevPageButton_Click;
                nextButton.Click += NextPageButton_Click;

                // Initialize page state
                page1.IsVisible = true;
                page2.IsVisible = false;
                prevButton.IsEnabled = false;
                nextButton.IsEnabled = true;
                pageIndicator.Text = "Page 1/2";
            }

            // Add property rows to the pages
            var allViewModels = new List<HeadstonePropertyViewModel>();

            // Display properties
            int index = 1;
            // Properties are taken in the reader's order, which fixes both the displayed index and
            // the page each row lands on.
            foreach (var property in AvaloniaHeadstoneReader.Properties)
            {
                // A property extending past byte 125 is skipped without using up an index, so the
                // numbering stays continuous over the properties that are shown.
                if (property.Offset + property.Length <= headstoneData.Length)
                {
                    var value = new byte[property.Length];
                    Array.Copy(headstoneData, property.Offset, value, 0, property.Length);
                    // Bytes are shown as uppercase pairs separated by spaces, so 0x0A, 0xFF
                    // becomes 0A FF. The name-field display and the copy button strip these spaces
                    // again.
                    var hex = BitConverter.ToString(value).Replace("-", " ");
                    
                    var vm = new HeadstonePropertyViewModel(property, this)
                    {
                        CurrentValueHex = hex,
                        Index = index++
                    };
                    
                    HeadstonePropertyEditors.Add(vm);
                    allViewModels.Add(vm);
                }
            }

            // Distribute properties (8 on the first page, the rest on the second)
            int firstPageCount = 8;
            // With the reader's 10 properties, page 1 gets indices 1 to 8 and page 2 gets the
            // remaining 2.
            int secondPageCount = allViewModels.Count - firstPageCount;

            // Add to first page
            for (int i = 0; i < firstPageCount; i++)
            {
                var row = CreatePropertyRow(allViewModels[i]);
                page1Panel?.Children.Add(row);
            }

            // Add to second page
            for (int i = 0; i < secondPageCount; i++)
            {
                // Page 2 indexing starts after the first eight view models, so i = 0 takes the
                // ninth.
                var row = CreatePropertyRow(allViewModels[i + firstPageCount]);
                page2Panel?.Children.Add(row);
            }

            // The count covers only the properties that fit the headstone, not the full property
            // list.
            UpdateStatus($"Loaded {HeadstonePropertyEditors.Count} headstone properties.");
        }

        /// <summary>
        /// Switches to page 1: shows it, hides page 2, disables Previous and enables Next. It looks
        /// the controls up by name on every click and does nothing unless both pages are found.
        /// </summary>
        private void PrevPageButton_Click(object? sender, RoutedEventArgs e)
        {
            // Get controls
            var page1 = this.FindControl<ScrollViewer>("PropertiesPage1");
            var page2 = this.FindControl<ScrollViewer>("PropertiesPage2");
            var prevButton = this.FindControl<Button>("PrevPageButton");
            var nextButton = this.FindControl<Button>("NextPageButton");
            var pageIndicator = this.FindControl<TextBlock>("PageIndicatorTextBlock");

            if (page1 != null && page2 != null)
            {
                // Show page 1, hide page 2
                page1.IsVisible = true;
                page2.IsVisible = false;
                
                // Update button states
                if (prevButton != null) prevButton.IsEnabled = false;
                if (nextButton != null) nextButton.IsEnabled = true;
                
                // Update indicator
                if (pageIndicator != null) pageIndicator.Text = "Page 1/2";
            }
        }

        /// <summary>
        /// Mirror of PrevPageButton_Click for page 2, disabling Next and enabling Previous. With
        /// only two pages, these two handlers fully define the navigation state.
        /// </summary>
        private void NextPageButton_Click(object? sender, RoutedEventArgs e)
        {
            // Get controls
            var page1 = this.FindControl<ScrollViewer>("PropertiesPage1");
            var page2 = this.FindControl<ScrollViewer>("PropertiesPage2");
            var prevButton = this.FindControl<Button>("PrevPageButton");
            var nextButton = this.FindControl<Button>("NextPageButton");
            var pageIndicator = this.FindControl<TextBlock>("PageIndicatorTextBlock");

            if (page1 != null && page2 != null)
            {
                // Hide page 1, show page 2
                page1.IsVisible = false;
                page2.IsVisible = true;
                
                // Update button states
                if (prevButton != null) prevButton.IsEnabled = true;
                if (nextButton != null) nextButton.IsEnabled = false;
                
                // Update indicator
                if (pageIndicator != null) pageIndicator.Text = "Page 2/2";
            }
        }

        /// <summary>
        /// Builds one display row for a property as a five-column grid: the index, the name with an
        /// offset tooltip, the current hex in a bordered box, and COPY and EDIT buttons. The row
        /// also subscribes to the view model's PropertyChanged so that CurrentValueHex changes are
        /// passed to UpdateEmbeddedEditor. The two name fields, matched by exact name, get a taller
        /// row and a two-line hex layout.
        /// </summary>
        private Border CreatePropertyRow(HeadstonePropertyViewModel property)
        {
            // This 45-pixel height applies to every row except the two name fields, which use 72
            // to fit two lines of hex.
            int rowHeight = 45;

            // Check if name field
            bool isNameField = property.Property.Name == "Creator PSN" || property.Property.Name == "Character Name";
            
            // Row border container
            var rowBorder = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 8),
                Height = isNameField ? 72 : rowHeight // Taller row for name fields
            };
            
            // Grid for layout
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("30,160,3*,70,70")
            };
            
            // Index column
            var indexText = new TextBlock
            {
                Text = $"{property.Index}",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#888888")),
                FontSize = 12,
                FontWeight = FontWeight.Regular
            };
            
            // Property name column
            var nameText = new TextBlock
            {
                Text = property.Property.Name,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.Parse("White"))
            };
            // The offset in the tooltip is the decimal position within the headstone, not within
            // the save file.
            ToolTip.SetTip(nameText, $"Offset: {property.Property.Offset}, Length: {property.Property.Length} bytes");
            
            // The hex display
            string formattedHex = property.CurrentValueHex;
            
            // hex container with border
            var hexContainer = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#222222")),
                BorderBrush = new SolidColorBrush(Color.Parse("White")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 15, 0),
                MinWidth = 200,
                MinHeight = isNameField ? 55 : 32
            };
            
            TextBlock valueTextBlock;
            // The two-line layout always shows exactly 16 bytes, eight per line.
            if (isNameField)
            {
                // Name fields are shown as two lines of 8 bytes each
                string cleanHex = formattedHex.Replace(" ", "").Replace("[", "").Replace("]", "");
                // Padding to 32 hex characters keeps both Substring calls in range for shorter
                // values. A 10-byte name gives 20 characters, so six 00 bytes are appended to the
                // display, and anything past byte 16 is not shown.
                cleanHex = cleanHex.PadRight(32, '0');
                // Indices 0 to 7 read characters 0 to 15 for the first line, and indices 8 to 15
                // read characters 16 to 31 for the second.
                string firstLine = string.Join(" ", Enumerable.Range(0, 8).Select(i => cleanHex.Substring(i * 2, 2)));
                string secondLine = string.Join(" ", Enumerable.Range(8, 8).Select(i => cleanHex.Substring(i * 2, 2)));

                valueTextBlock = new TextBlock
                {
                    Text = firstLine + "\n" + secondLine,
                    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                    FontSize = 16,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#00BFFF"))
                };
            }
            else
            {
                // Other values are shown exactly as the view model holds them, with no padding or
                // line split.
                valueTextBlock = new TextBlock
                {
                    Text = formattedHex,
                    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#00BFFF"))
                };
            }

            hexContainer.Child = valueTextBlock;

            // Only handle drops and editing through the buttons
            SetupEmbeddedEditor(null);
            
            // Set up the change notification
            property.PropertyChanged += (s, e) =>
            {
                // Each row built for a view model attaches its own handler, and the handler reacts
                // only to changes of CurrentValueHex.
                if (e.PropertyName == nameof(property.CurrentValueHex))
                {
                    UpdateEmbeddedEditor(property.CurrentValueHex);
                }
            };
            
            // Copy button
            var copyButton = new Button
            {
                Content = "COPY",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 65,
                Height = 32,
                Margin = new Thickness(5, 0, 0, 0),
                Classes = { "AppButton", "Edit" },
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent
            };
            ToolTip.SetTip(copyButton, "Copy hex-string to clipboard");
            // The copy handler reads FormattedHex rather than CurrentValueHex and strips its
            // spaces, so the clipboard receives one continuous hex string.
            copyButton.Click += (s, e) => 
            {
                try
                {
                    // Format without spaces
                    string cleanHex = property.FormattedHex.Replace(" ", "");
                    
                    // Use the existing method
                    TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(cleanHex);
                    // The byte count is half the character count, so 0A 0B 0C is copied as 0A0B0C
                    // and reported as 3 bytes.
                    UpdateStatus($"Copied {cleanHex.Length / 2} bytes to clipboard.");
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Error copying to clipboard: {ex.Message}");
                }
            };
            
            // Edit button
            var editButton = new Button
            {
                Content = "EDIT",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 65,
                Height = 32,
                Margin = new Thickness(5, 0, 0, 0),
                Classes = { "AppButton", "Edit" },
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent
            };
            ToolTip.SetTip(editButton, "Edit hex value");
            // The dialog's applied value becomes the input that UpdateSingleHeadstonePropertyAsync
            // writes; it reports its own outcome through the status line.
            editButton.Click += async (s, e) =>
            {
                var (applied, newHexValue) = await HexEditDialog.ShowDialogAsync(this, property.Property.Name, property.CurrentValueHex, property.Property.Length);
                if (!applied)
                {
                    UpdateStatus("Edit cancelled.");
                    return;
                }
                property.NewValueHex = newHexValue;
                await UpdateSingleHeadstonePropertyAsync(property);
            };
            
            // Add to grid
            grid.Children.Add(indexText);
            grid.Children.Add(nameText);
            grid.Children.Add(hexContainer);
            grid.Children.Add(copyButton);
            grid.Children.Add(editButton);
            
            // Set column positions
            Grid.SetColumn(indexText, 0);
            Grid.SetColumn(nameText, 1);
            Grid.SetColumn(hexContainer, 2);
            Grid.SetColumn(copyButton, 3);
            Grid.SetColumn(editButton, 4);
            
            // Add grid to border
            rowBorder.Child = grid;
            
            return rowBorder;
        }

        /// <summary>
        /// Writes the view model's NewValueHex into the save buffer at the selected headstone's
        /// base plus the property's offset. It then shows the new bytes as the current value and
        /// clears the input. All of the work runs synchronously, every path returns a completed
        /// task, and errors are reported through UpdateStatus rather than thrown.
        /// </summary>
        internal Task UpdateSingleHeadstonePropertyAsync(HeadstonePropertyViewModel vm)
        {
            try
            {
                if (vm == null)
                {
                    UpdateStatus("Error: Invalid property view model.");
                    return Task.CompletedTask;
                }

                // Check if save file is loaded
                if (_saveFileBytes == null || vm.Property.Offset < 0)
                {
                    // Both the save buffer and a non-negative property offset are needed before
                    // any file position can be computed.
                    UpdateStatus($"Error: Invalid state for property update.");
                    return Task.CompletedTask;
                }

                // Clean hex input
                string cleanHex = new string((vm.NewValueHex ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
                
                // Ensure correct length
                if (cleanHex.Length != vm.Property.Length * 2)
                {
                    // Whitespace was removed first, so a 4-byte property accepts 01 02 03 04 as
                    // the eight characters 01020304, while 7 or 9 characters are rejected here.
                    UpdateStatus($"Error: Invalid hex length. Expected {vm.Property.Length * 2} hex characters.");
                    return Task.CompletedTask;
                }
                
                // Convert to bytes
                byte[] newBytes = AvaloniaHeadstoneReader.HexStringToByteArray(cleanHex);

                // Determine headstone offset
                int headstoneOffset = GetSelectedHeadstoneBaseOffset();
                // A negative base offset means no headstone position is available, so nothing is
                // written.
                if (headstoneOffset < 0)
                {
                    UpdateStatus($"Error: Could not determine headstone offset.");
                    return Task.CompletedTask;
                }

                // Calculate absolute file offset
                int fileOffset = headstoneOffset + vm.Property.Offset;

                // Ensure in range
                if (fileOffset + vm.Property.Length > _saveFileBytes.Length)
                {
                    // With a base of 0x1000 and a 4-byte property at offset 16, bytes 0x1010 to
                    // 0x1013 would be written. The write is refused whenever that range reaches
                    // past the end of the buffer.
                    UpdateStatus($"Error: Offset 0x{fileOffset:X} is out of bounds for save file.");
                    return Task.CompletedTask;
                }

                // Write to save file
                Array.Copy(newBytes, 0, _saveFileBytes, fileOffset, vm.Property.Length);

                // Update view model
                // The new current value uses the same spaced uppercase format as
                // PopulateHeadstonePropertyEditors, so rows created either way display alike.
                vm.CurrentValueHex = BitConverter.ToString(newBytes).Replace("-", " ");
                // Because the input is cleared, a repeated EDIT click without new input fails the
                // length check for any non-empty property instead of writing the value again.
                vm.NewValueHex = string.Empty;

                // Mark as modified
                _isDataModified = true;
                // The edit exists only in the in-memory buffer, as the status message says. The
                // flag and the enabled buttons mark it as pending.
                if (_saveChangesButton != null)
                    _saveChangesButton.IsEnabled = true;

                if (_revertChangesButton != null)
                    _revertChangesButton.IsEnabled = true;

                // Refresh other controls
                RefreshAllDataAfterApply();
                UpdateStatus($"Updated {vm.Property.Name}. Save changes to apply.");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error updating property: {ex.Message}");
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Overwrites the start of the selected headstone with a pasted hex block of at most 125
        /// bytes once the user confirms in a dialog. The paste is filtered to hex digits and single
        /// spaces, converted and size-checked before the dialog appears. On Apply the buffer is
        /// changed, pending editor inputs are cleared and the views are refreshed. As an async void
        /// event handler, it catches its own exceptions and reports them through UpdateStatus.
        /// </summary>
        private async void ApplySharedHexButton_Click(object sender, RoutedEventArgs e)
        {
            if (_saveFileBytes == null)
            {
                UpdateStatus("Error: Save file not loaded.");
                return;
            }

            // Get the raw hex
            string rawHex = _sharedHexPasteTextBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rawHex))
            {
                UpdateStatus("Error: No hex data provided.");
                return;
            }

            // Filter characters
            string cleanHex = "";
            // Every character other than a space or a hex digit is dropped, so AB-CD followed by a
            // newline and EF becomes ABCDEF.
            foreach (char c in rawHex)
            {
                if (c == ' ' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))
                    cleanHex += c;
            }

            // Handle double spaces
            while (cleanHex.Contains("  "))
            {
                // Repeating the replacement collapses any run of spaces to one; a single pass
                // would turn four spaces into two.
                cleanHex = cleanHex.Replace("  ", " ");
            }

            // Trim any extra spaces
            cleanHex = cleanHex.Trim();
            
            try
            {
                // Convert hex-string to bytes
                byte[] newHeadstoneData = AvaloniaHeadstoneReader.HexStringToByteArray(cleanHex);
                
                // Ensure correct size
                if (newHeadstoneData.Length > 125)
                {
                    // Only blocks longer than one headstone are refused here; shorter blocks go on
                    // to confirmation.
                    UpdateStatus($"Error: Input exceeds maximum headstone size of 125 bytes. Input is {newHeadstoneData.Length} bytes.");
                    return;
                }

                // Get the selected headstone index
                int headstoneOffset = GetSelectedHeadstoneBaseOffset();
                if (headstoneOffset < 0)
                {
                    UpdateStatus("Error: Could not determine headstone offset.");
                    return;
                }

                // Confirm
                var confirmDialog = new SimpleMessageDialog(
                    "Confirm Overwrite", 
                    $"Are you sure you want to apply this hex data to Headstone {GetSelectedHeadstoneZeroBasedIndex() + 1}?\n\n" +
                    $"This will overwrite {newHeadstoneData.Length} bytes of headstone data.");

                // Button handler
                bool confirmed = false;
                // The flag is set only by the Apply callback, so closing the dialog in any other
                // way counts as cancelling.
                confirmDialog.AddButton("Apply", () => { confirmed = true; });
                confirmDialog.AddButton("Cancel", () => { });
                
                // Show dialog
                await confirmDialog.ShowDialog(this);

                // A shorter block replaces only that many leading bytes. A 100-byte paste rewrites
                // bytes 0 to 99 of the headstone and leaves bytes 100 to 124 as they were.
                if (confirmed)
                {
                    // Overwrite headstone data
                    Array.Copy(newHeadstoneData, 0, _saveFileBytes, headstoneOffset, newHeadstoneData.Length);
                    
                    // Mark as modified
                    _isDataModified = true;

                    if (_saveChangesButton != null)
                        _saveChangesButton.IsEnabled = true;

                    if (_revertChangesButton != null)
                        _revertChangesButton.IsEnabled = true;

                    // Reset UI
                    _applyRitesButton.IsEnabled = false;
                    _applyStatusButton.IsEnabled = false;

                    // Reset individual property fields
                    foreach (var vm in HeadstonePropertyEditors)
                    {
                        // Pending per-property inputs are cleared because they were typed against
                        // bytes that this paste has just replaced.
                        vm.NewValueHex = string.Empty;
                    }

                    // Update views
                    RefreshAllDataAfterApply();
                    UpdateStatus($"Successfully applied {newHeadstoneData.Length} bytes of headstone data.");
                }
                else
                {
                    UpdateStatus("Operation cancelled.");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error processing hex data: {ex.Message}");
            }
        }

        /// <summary>
        /// The name of the rite option whose preset ends in this code; an unknown code gives None.
        /// </summary>
        private string GetRiteDisplayNameFromByte(byte riteByte)
        {
            return RiteOptions.FirstOrDefault(option => option.Value[7] == riteByte)?.DisplayName ?? "None";
        }

        /// <summary>
        /// The property rows have no inline editor (null is passed): values change through EDIT and
        /// the shared paste, and the rows are rebuilt after each write.
        /// </summary>
        private TextBox? _embeddedEditor;

        private void SetupEmbeddedEditor(TextBox? editor)
        {
            _embeddedEditor = editor;
        }

        private void UpdateEmbeddedEditor(string currentValueHex)
        {
            if (_embeddedEditor != null) _embeddedEditor.Text = currentValueHex;
        }

        /// <summary>
        /// A change in a rite box enables APPLY rites, a change in the fourth-layer or poison box
        /// enables APPLY status.
        /// </summary>
        private void EnhancementComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender == _fourthLayerStatusComboBox || sender == _poisonStatusComboBox)
            {
                _applyStatusButton.IsEnabled = true;
            }
            else
            {
                _applyRitesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The selected headstone's offset in the buffer, or -1 after reporting that none is
        /// selected.
        /// </summary>
        private int RequireSelectedHeadstone()
        {
            int baseOffset = GetSelectedHeadstoneBaseOffset();
            if (baseOffset < 0) UpdateStatus("Error: No headstone selected.");
            return baseOffset;
        }

        /// <summary>
        /// Marks the buffer as edited and enables Save and Revert.
        /// </summary>
        private void MarkDataModified()
        {
            _isDataModified = true;
            _saveChangesButton.IsEnabled = true;
            if (_revertChangesButton != null) _revertChangesButton.IsEnabled = true;
        }

        /// <summary>
        /// Shows the buffer's bytes again by reloading the selected headstone; the selection stays.
        /// </summary>
        private void RefreshAllDataAfterApply()
        {
            LoadHeadstoneData();
        }

        /// <summary>
        /// Writes the preset of each rite box into its slot at 0x3C, 0x44, 0x4C and 0x54.
        /// </summary>
        private void ApplyRitesButton_Click(object? sender, RoutedEventArgs e)
        {
            int baseOffset = RequireSelectedHeadstone();
            if (baseOffset < 0 || _saveFileBytes == null) return;

            var slots = new[] { (_riteSlot1ComboBox, 0x3C), (_riteSlot2ComboBox, 0x44), (_riteSlot3ComboBox, 0x4C), (_riteSlot4ComboBox, 0x54) };
            foreach (var (comboBox, riteSlotOffset) in slots)
            {
                if (comboBox.SelectedItem is EnhancementItem { Value: { } preset })
                {
                    Array.Copy(preset, 0, _saveFileBytes, baseOffset + riteSlotOffset, preset.Length);
                }
            }

            MarkDataModified();
            RefreshAllDataAfterApply();
            UpdateStatus($"Applied rites to Headstone {GetSelectedHeadstoneZeroBasedIndex() + 1}. Save changes to apply.");
        }

        /// <summary>
        /// Writes the chosen fourth-layer value at 0x14 and the dungeon's poison on or off byte at
        /// 0x3B. An N/A box carries no value, so it writes nothing.
        /// </summary>
        private void ApplyStatusButton_Click(object? sender, RoutedEventArgs e)
        {
            int baseOffset = RequireSelectedHeadstone();
            if (baseOffset < 0 || _saveFileBytes == null) return;

            if (_fourthLayerStatusComboBox.SelectedItem is EnhancementItem { Value: { } fourthLayer })
            {
                Array.Copy(fourthLayer, 0, _saveFileBytes, baseOffset + 0x14, fourthLayer.Length);
            }

            byte[] headstoneData = _saveFileBytes[baseOffset..(baseOffset + 125)];
            bool poisonOn = (_poisonStatusComboBox.SelectedItem as EnhancementItem)?.DisplayName.StartsWith("On") == true;
            byte? poisonByte = AvaloniaHeadstoneReader.GetPoisonByteForDungeon(headstoneData, poisonOn);
            if (poisonByte.HasValue)
            {
                _saveFileBytes[baseOffset + 0x3B] = poisonByte.Value;
            }

            MarkDataModified();
            RefreshAllDataAfterApply();
            UpdateStatus($"Applied status to Headstone {GetSelectedHeadstoneZeroBasedIndex() + 1}. Save changes to apply.");
        }

        /// <summary>
        /// Copies the selected headstone's 125 bytes as one hex string, like the row COPY buttons.
        /// </summary>
        private async void CopyHeadstoneBytesButton_Click(object? sender, RoutedEventArgs e)
        {
            int baseOffset = RequireSelectedHeadstone();
            if (baseOffset < 0 || _saveFileBytes == null) return;

            try
            {
                string hex = Convert.ToHexString(_saveFileBytes, baseOffset, 125);
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null) await clipboard.SetTextAsync(hex);
                UpdateStatus($"Copied {hex.Length / 2} bytes of Headstone {GetSelectedHeadstoneZeroBasedIndex() + 1} to clipboard.");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error copying to clipboard: {ex.Message}");
            }
        }

        /// <summary>
        /// After a confirmation, the selected headstone becomes 125 zero bytes.
        /// </summary>
        private async void EmptyHeadstoneButton_Click(object? sender, RoutedEventArgs e)
        {
            int baseOffset = RequireSelectedHeadstone();
            if (baseOffset < 0 || _saveFileBytes == null) return;

            int headstoneNumber = GetSelectedHeadstoneZeroBasedIndex() + 1;
            var confirmDialog = new SimpleMessageDialog("Confirm Delete",
                $"Are you sure you want to delete the dungeon in Headstone {headstoneNumber}?\n\nAll 125 bytes of the headstone will be set to zero.");
            bool confirmed = false;
            confirmDialog.AddButton("Delete", () => { confirmed = true; });
            confirmDialog.AddButton("Cancel", () => { });
            await confirmDialog.ShowDialog(this);

            if (!confirmed)
            {
                UpdateStatus("Operation cancelled.");
                return;
            }

            Array.Clear(_saveFileBytes, baseOffset, 125);
            MarkDataModified();
            RefreshAllDataAfterApply();
            UpdateStatus($"Headstone {headstoneNumber} emptied. Save changes to apply.");
        }

        /// <summary>
        /// Takes the selected headstone's 125 bytes from a buffer edited by the Dungeon Manager,
        /// at that buffer's own inventory offset, into this window's save data as an unsaved edit.
        /// </summary>
        public void UpdateSaveFileInMemory(byte[] saveFileBytes)
        {
            int sourceOffset = FindInventoryOffset(saveFileBytes) + 88328 + GetSelectedHeadstoneZeroBasedIndex() * 125;
            Array.Copy(saveFileBytes, sourceOffset, _saveFileBytes!, GetSelectedHeadstoneBaseOffset(), 125);
            MarkDataModified();
            RefreshAllDataAfterApply();
            UpdateStatus("Dungeon applied from the Dungeon Manager. Save changes to apply.");
        }

        /// <summary>
        /// Opens the Dungeon Manager over this window with the saves, the online dungeons (read
        /// from the data file on first use), the local lists and this window's current choice.
        /// </summary>
        private async void ImportOnlineDungeonButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_availableDungeons.Count == 0)
            {
                _availableDungeons = LoadOnlineDungeons();
            }

            var dungeonManager = new DungeonManagerWindow(this);
            dungeonManager.LoadSaveFiles(DiscoveredSaveFiles);
            await dungeonManager.LoadOnlineData(_availableDungeons);
            await dungeonManager.LoadLocalData();
            dungeonManager.SynchronizeFromMainWindow((DiscoveredSaveFile)_discoveredSaveFilesComboBox.SelectedItem!, GetSelectedHeadstoneZeroBasedIndex());
            await dungeonManager.ShowDialog(this);
        }

        /// <summary>
        /// Reads dungeons.json beside the program: one category per key. A missing or broken file
        /// is reported and gives no categories.
        /// </summary>
        private List<DungeonCategory> LoadOnlineDungeons()
        {
            try
            {
                string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dungeons.json"));
                var dungeons = JsonSerializer.Deserialize<DungeonList>(json) ?? new DungeonList();
                return new List<DungeonCategory>
                {
                    new DungeonCategory("Farming", dungeons.Farming),
                    new DungeonCategory("Equipment", dungeons.Equipment),
                    new DungeonCategory("Blood Gems", dungeons.BloodGems),
                    new DungeonCategory("Testing", dungeons.Testing)
                };
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error reading online dungeons: {ex.Message}");
                return new List<DungeonCategory>();
            }
        }

        /// <summary>
        /// Stores the selected headstone's 125 bytes in a local list under the name chosen in
        /// SimpleDungeonExportDialog; creator and date are the current user and time.
        /// </summary>
        private async void SaveLocalDungeonButton_Click(object? sender, RoutedEventArgs e)
        {
            int baseOffset = RequireSelectedHeadstone();
            if (baseOffset < 0 || _saveFileBytes == null) return;

            byte[] headstoneData = _saveFileBytes[baseOffset..(baseOffset + 125)];
            var dialog = new SimpleDungeonExportDialog(headstoneData, await LocalService.LoadAllDungeonsAsync());
            var result = await dialog.ShowDialog<SimpleDungeonExportDialog.SaveResult?>(this);
            if (result == null) return;

            var dungeon = new LocalDungeonItem
            {
                Name = result.DungeonName,
                HexBytes = headstoneData.Select(b => b.ToString("X2")).ToList()
            };
            if (await LocalService.SaveDungeonAsync(dungeon, result.ListName))
            {
                UpdateStatus($"Saved '{dungeon.Name}' to local list '{result.ListName}'.");
            }
            else
            {
                UpdateStatus($"Error: Could not save '{dungeon.Name}' locally.");
            }
        }

        /// <summary>
        /// Opens the local dungeon browser; a dungeon it returns ("Use in Game") is written into
        /// the selected headstone as an unsaved edit, as the Dungeon Manager's import does.
        /// </summary>
        private async void BrowseLocalDungeonsButton_Click(object? sender, RoutedEventArgs e)
        {
            var browser = new LocalDungeonBrowserWindow();
            var dungeon = await browser.ShowDialog<LocalDungeonItem?>(this);
            if (dungeon == null) return;

            int headstoneSlot = GetSelectedHeadstoneZeroBasedIndex() + 1;
            if (_saveFileBytes == null || !OnlineDungeonImporter.ImportDungeon(_saveFileBytes, _inventoryOffset, headstoneSlot, dungeon.ToDungeonInfo()))
            {
                UpdateStatus($"Error: Could not write '{dungeon.Name}' into a headstone. Select a save and a headstone first.");
                return;
            }

            MarkDataModified();
            RefreshAllDataAfterApply();
            UpdateStatus($"Local dungeon '{dungeon.Name}' written to Headstone {headstoneSlot}. Save changes to apply.");
        }
    }
}
