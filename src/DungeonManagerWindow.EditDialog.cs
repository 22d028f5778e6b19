/*
 * Handles the Edit action for a dungeon stored locally in the dungeon manager window. The click
 * handler builds a borderless modal window entirely in code, fills it from the selected
 * LocalDungeonItem and waits for it to close. Only the Save button sets the flag that the code
 * after the await checks. When that flag is set and the name is not blank, the item's fields and
 * created date are rewritten in place. The item is then passed, with its previous name and the
 * selected list's name, to LocalService.UpdateDungeonAsync. A successful update reloads the local
 * lists and reports success, while failures and exceptions are reported through the window's error
 * message helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Linq;
using System.Net.Http.Json;

namespace DorriLio.AvaloniaGUI;

public partial class DungeonManagerWindow : Window
{
#pragma warning disable CA1416
  /// <summary>
  /// Runs as an async void event handler, so the outer try/catch is what turns any exception into
  /// an error message. This includes exceptions raised after the dialog's await, which would
  /// otherwise escape the UI event.
  /// </summary>
  private async void LocalEditButton_Click(object? sender, RoutedEventArgs e)
  {
    // Does nothing when the list box is missing, when nothing is selected or when the selection is
    // not a LocalDungeonItem. The pattern also gives the typed item that every field below is read
    // from and written back to.
    if (_localDungeonListBox?.SelectedItem is LocalDungeonItem selectedDungeon)
    {
      try
      {
        // Create the edit dialog
        var editDialog = new Window
        {
          Title = "Edit Dungeon",
          Width = 520,
          Height = 500,
          MinWidth = 520,
          MinHeight = 500,
          MaxWidth = 600,
          MaxHeight = 700,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          CanResize = false,
          Background = Brushes.Black,
          ExtendClientAreaToDecorationsHint = true,
          ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome,
          SystemDecorations = SystemDecorations.BorderOnly,
          BorderThickness = new Thickness(2),
          BorderBrush = Brushes.White
        };

        // Two rows: the title bar takes its 40 pixel height, and the form fills whatever height is
        // left.
        var mainGrid = new Grid();
        mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        // Custom Title Bar
        var editTitleBar = new Grid
        {
          Background = Brushes.Black,
          Height = 40
        };
        // The star column pushes the title to the left and leaves the Auto column only the width
        // of the 40 pixel close button, so the close button sits at the right edge.
        editTitleBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        editTitleBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // Window Title
        var titleTextBlock = new TextBlock
        {
          Text = "✏ Edit Dungeon",
          Foreground = Brushes.White,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(15, 0, 0, 0),
          FontWeight = FontWeight.Bold
        };
        Grid.SetColumn(titleTextBlock, 0);
        editTitleBar.Children.Add(titleTextBlock);

        // Close Button
        var editCloseButton = new Button
        {
          Content = "✕",
          Width = 40,
          Height = 40,
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderThickness = new Thickness(0),
          FontSize = 16,
          FontWeight = FontWeight.Bold,
          HorizontalContentAlignment = HorizontalAlignment.Center,
          VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(editCloseButton, 1);
        editTitleBar.Children.Add(editCloseButton);

        Grid.SetRow(editTitleBar, 0);
        mainGrid.Children.Add(editTitleBar);

        // Edit form in a ScrollViewer
        var scrollViewer = new ScrollViewer
        {
          Padding = new Thickness(15),
          VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
          HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // Spacing 18 separates the info section from the button row, while the sub-grids inside
        // the info section are spaced 15 apart.
        var formPanel = new StackPanel { Spacing = 18 };

        // Dungeon info section
        var infoSection = new StackPanel { Spacing = 15 };

        // Name and Creator
        var nameCreatorGrid = new Grid();
        // The 285 pixel name column plus the 10 pixel spacer place the creator column at 295
        // pixels. The date and time grids below use the same offset, so the Creator and Time
        // labels line up.
        nameCreatorGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(285, GridUnitType.Pixel))); // Name
        nameCreatorGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10, GridUnitType.Pixel))); // Spacer
        nameCreatorGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); // Creator

        // Each row here is label, 5 pixel gap, input: labels go in row 0, text boxes go in row 2,
        // and row 1 stays empty as spacing. The description and date grids use the same three-row
        // layout.
        nameCreatorGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        nameCreatorGrid.RowDefinitions.Add(new RowDefinition(new GridLength(5, GridUnitType.Pixel)));
        nameCreatorGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Dungeon Name
        var nameLabel = new TextBlock
        {
          Text = "Dungeon Name",
          FontWeight = FontWeight.SemiBold,
          Foreground = Brushes.White,
          FontSize = 14
        };
        Grid.SetColumn(nameLabel, 0);
        Grid.SetRow(nameLabel, 0);
        nameCreatorGrid.Children.Add(nameLabel);

        // Creator Label
        var creatorLabel = new TextBlock
        {
          Text = "Creator",
          FontWeight = FontWeight.SemiBold,
          Foreground = Brushes.White,
          FontSize = 14
        };
        Grid.SetColumn(creatorLabel, 2);
        Grid.SetRow(creatorLabel, 0);
        nameCreatorGrid.Children.Add(creatorLabel);

        // Dungeon Name TextBox
        var nameTextBox = new TextBox
        {
          Text = selectedDungeon.Name,
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 14,
          MinHeight = 30
        };
        Grid.SetColumn(nameTextBox, 0);
        Grid.SetRow(nameTextBox, 2);
        nameCreatorGrid.Children.Add(nameTextBox);

        // Creator TextBox
        var creatorTextBox = new TextBox
        {
          Text = selectedDungeon.Creator ?? "",
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 14,
          MinHeight = 30
        };
        Grid.SetColumn(creatorTextBox, 2);
        Grid.SetRow(creatorTextBox, 2);
        nameCreatorGrid.Children.Add(creatorTextBox);

        infoSection.Children.Add(nameCreatorGrid);

        // Description Section
        var descriptionGrid = new Grid();
        descriptionGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        descriptionGrid.RowDefinitions.Add(new RowDefinition(new GridLength(5, GridUnitType.Pixel)));
        descriptionGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var descriptionLabel = new TextBlock
        {
          Text = "Description",
          FontWeight = FontWeight.SemiBold,
          Foreground = Brushes.White,
          FontSize = 14,
          Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(descriptionLabel, 0);
        descriptionGrid.Children.Add(descriptionLabel);

        // AcceptsReturn with a fixed 80 pixel height lets the description hold several lines that
        // wrap inside the box.
        var descriptionTextBox = new TextBox
        {
          Text = selectedDungeon.Description ?? "",
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 14,
          Height = 80,
          AcceptsReturn = true,
          TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(descriptionTextBox, 2);
        descriptionGrid.Children.Add(descriptionTextBox);

        infoSection.Children.Add(descriptionGrid);

        // Date and Time Section
        var dateTimeGrid = new Grid
        {
          Margin = new Thickness(0, 10, 0, 0)
        };
        dateTimeGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        dateTimeGrid.RowDefinitions.Add(new RowDefinition(new GridLength(5, GridUnitType.Pixel)));
        dateTimeGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var dateTimeGridLabels = new Grid();
        // Uses the same 285 plus 10 pixel split as the name row, so the Time label starts where
        // the hour box starts in the input grid.
        dateTimeGridLabels.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(285, GridUnitType.Pixel))); // Date
        dateTimeGridLabels.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10, GridUnitType.Pixel))); // Spacer
        dateTimeGridLabels.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); // Time

        var dateLabel = new TextBlock
        {
          Text = "Created Date",
          FontWeight = FontWeight.SemiBold,
          Foreground = Brushes.White,
          FontSize = 14
        };
        Grid.SetColumn(dateLabel, 0);
        dateTimeGridLabels.Children.Add(dateLabel);

        var timeLabel = new TextBlock
        {
          Text = "Time",
          FontWeight = FontWeight.SemiBold,
          Foreground = Brushes.White,
          FontSize = 14
        };
        Grid.SetColumn(timeLabel, 2);
        dateTimeGridLabels.Children.Add(timeLabel);

        Grid.SetRow(dateTimeGridLabels, 0);
        dateTimeGrid.Children.Add(dateTimeGridLabels);

        var dateTimeInputGrid = new Grid();
        // The fixed widths 70 + 5 + 120 + 5 + 80 + 15 add up to 295 pixels, matching the label
        // grid's 285 + 10, so Hour begins under the Time label. The two star columns then split
        // the remaining width equally between hour and minute.
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)));  // Day
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)));  // Spacer
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel))); // Month
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)));  // Spacer
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)));  // Year
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(15, GridUnitType.Pixel))); // Spacer
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); // Hour
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)));  // Spacer
        dateTimeInputGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); // Minute

        // Day ComboBox
        var dayComboBox = new ComboBox
        {
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 13,
          Margin = new Thickness(1, 1, 1, 1),
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Center
        };

        // Offers 1 to 31 for every month, because the chosen day is only checked against the month
        // when the DateTime is built after saving.
        for (int i = 1; i <= 31; i++)
        {
          dayComboBox.Items.Add(i.ToString());
        }

        // Selection works by string equality, so the items and this value must use the same
        // format. Here both are unpadded, e.g. day 5 selects the item "5".
        dayComboBox.SelectedItem = selectedDungeon.CreatedDate.Day.ToString();
        Grid.SetColumn(dayComboBox, 0);
        dateTimeInputGrid.Children.Add(dayComboBox);

        // Month ComboBox
        var monthComboBox = new ComboBox
        {
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 13,
          Margin = new Thickness(1, 1, 1, 1),
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Center
        };

        // Only the position of each name matters, because the month is selected and read back by
        // index, with index 0 standing for month 1.
        var monthNames = new[] { "Januar", "Februar", "März", "April", "Mai", "Juni",
                                "Juli", "August", "September", "Oktober", "November", "Dezember" };
        foreach (var month in monthNames)
        {
          monthComboBox.Items.Add(month);
        }

        // CreatedDate.Month runs from 1 to 12, so subtracting 1 gives a valid index from 0 to 11;
        // e.g. March (3) selects index 2.
        monthComboBox.SelectedIndex = selectedDungeon.CreatedDate.Month - 1;
        Grid.SetColumn(monthComboBox, 2);
        dateTimeInputGrid.Children.Add(monthComboBox);

        // Year ComboBox
        var yearComboBox = new ComboBox
        {
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 13,
          Margin = new Thickness(1, 1, 1, 1),
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Center
        };

        for (int i = 2020; i <= 2030; i++)
        {
          yearComboBox.Items.Add(i.ToString());
        }

        yearComboBox.SelectedItem = selectedDungeon.CreatedDate.Year.ToString();
        Grid.SetColumn(yearComboBox, 4);
        dateTimeInputGrid.Children.Add(yearComboBox);

        // Hour ComboBox
        var hourComboBox = new ComboBox
        {
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 13,
          Margin = new Thickness(1, 1, 1, 1),
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Center
        };

        for (int i = 0; i <= 23; i++)
        {
          // Two-digit formatting shows hour 7 as "07". The selection below formats
          // CreatedDate.Hour the same way, otherwise it would match no item.
          hourComboBox.Items.Add(i.ToString("D2"));
        }

        hourComboBox.SelectedItem = selectedDungeon.CreatedDate.Hour.ToString("D2");
        Grid.SetColumn(hourComboBox, 6);
        dateTimeInputGrid.Children.Add(hourComboBox);

        // Minute ComboBox
        var minuteComboBox = new ComboBox
        {
          Background = Brushes.Black,
          Foreground = Brushes.White,
          BorderBrush = Brushes.White,
          BorderThickness = new Thickness(1),
          FontSize = 13,
          Margin = new Thickness(1, 1, 1, 1),
          HorizontalAlignment = HorizontalAlignment.Stretch,
          VerticalAlignment = VerticalAlignment.Center
        };

        for (int i = 0; i <= 59; i++)
        {
          minuteComboBox.Items.Add(i.ToString("D2"));
        }

        // Minutes use the same "D2" format as the hours, so minute 5 is both stored and matched as
        // "05".
        minuteComboBox.SelectedItem = selectedDungeon.CreatedDate.Minute.ToString("D2");
        Grid.SetColumn(minuteComboBox, 8);
        dateTimeInputGrid.Children.Add(minuteComboBox);

        Grid.SetRow(dateTimeInputGrid, 2);
        dateTimeGrid.Children.Add(dateTimeInputGrid);

        infoSection.Children.Add(dateTimeGrid);

        formPanel.Children.Add(infoSection);

        // Action Buttons
        var buttonGrid = new Grid
        {
          Margin = new Thickness(0, 8, 0, 0)
        };
        // The star column takes the free width on the left, pushing Cancel and Save to the right
        // edge, and Cancel's 10 pixel right margin separates the two.
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // Cancel Button
        var cancelButton = new Button
        {
          Content = "Cancel",
          Background = new SolidColorBrush(Color.FromRgb(102, 102, 102)), // #666666
          Foreground = Brushes.White,
          BorderThickness = new Thickness(0),
          Width = 100,
          Height = 35,
          FontSize = 14,
          FontWeight = FontWeight.Normal,
          VerticalContentAlignment = VerticalAlignment.Center,
          HorizontalContentAlignment = HorizontalAlignment.Center,
          Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(cancelButton, 1);
        buttonGrid.Children.Add(cancelButton);

        // Save Button
        var saveButton = new Button
        {
          Content = "Save Changes",
          Background = new SolidColorBrush(Color.FromRgb(102, 102, 102)), // #666666
          Foreground = Brushes.White,
          BorderThickness = new Thickness(0),
          Width = 140,
          Height = 35,
          FontSize = 14,
          FontWeight = FontWeight.Normal,
          VerticalContentAlignment = VerticalAlignment.Center,
          HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(saveButton, 2);
        buttonGrid.Children.Add(saveButton);

        formPanel.Children.Add(buttonGrid);

        // Both scroll bars are disabled on this viewer, so it acts as a 15 pixel padded container,
        // and content taller than the window is clipped rather than scrolled.
        scrollViewer.Content = formPanel;
        Grid.SetRow(scrollViewer, 1);
        mainGrid.Children.Add(scrollViewer);

        editDialog.Content = mainGrid;

        // Button Events
        bool dialogResult = false;

        // Save is the only path that sets dialogResult to true. The lambda captures the local
        // variable, so the value read after ShowDialog returns shows which button closed the
        // window.
        saveButton.Click += (s, args) =>
        {
          dialogResult = true;
          editDialog.Close();
        };

        // Cancel, the title-bar close button and any other way of closing leave dialogResult
        // false, so nothing is changed or saved.
        cancelButton.Click += (s, args) =>
        {
          editDialog.Close();
        };

        editCloseButton.Click += (s, args) =>
        {
          editDialog.Close();
        };

        // Zeige Dialog an
        await editDialog.ShowDialog(this);

        // ShowDialog(this) above makes the dialog modal to this window and only completes once it
        // closes, so the controls are read here after the window is gone. A blank or
        // whitespace-only name discards every edit, including the description and the date.
        if (dialogResult && !string.IsNullOrWhiteSpace(nameTextBox.Text))
        {
          // Keep the old name for saving
          string oldName = selectedDungeon.Name;

          // Update dungeon data
          selectedDungeon.Name = nameTextBox.Text.Trim();
          // Null text becomes an empty description, and surrounding whitespace is trimmed.
          selectedDungeon.Description = descriptionTextBox.Text?.Trim() ?? "";
          // Environment.UserName is used only when the text is null. A creator box left empty
          // saves an empty string, not the user name.
          selectedDungeon.Creator = creatorTextBox.Text?.Trim() ?? Environment.UserName;

          // Update date from combo boxes
          string dateNote = "";
          // Any exception from parsing or from the DateTime constructor lands in the catch below.
          // The name, description and creator changes made above are kept either way.
          try
          {
            // With no day selected the day defaults to 1, and hour and minute likewise default to
            // 0.
            int day = int.Parse(dayComboBox.SelectedItem?.ToString() ?? "1");
            // SelectedIndex is -1 when no month is selected, which gives month 0 and makes the
            // constructor throw, so the old date is kept.
            int month = monthComboBox.SelectedIndex + 1;
            // The year list covers only 2020 to 2030. A dungeon created in, say, 2019 opens with
            // no year selected, so saving without picking one keeps its year.
            int year = int.Parse(yearComboBox.SelectedItem?.ToString() ?? selectedDungeon.CreatedDate.Year.ToString());
            int hour = int.Parse(hourComboBox.SelectedItem?.ToString() ?? "0");
            int minute = int.Parse(minuteComboBox.SelectedItem?.ToString() ?? "0");

            // Seconds are always reset to 0. The constructor checks the day against the month and
            // year: 31 with April, or 29 February in 2023, throws ArgumentOutOfRangeException and
            // leaves CreatedDate unchanged.
            selectedDungeon.CreatedDate = new DateTime(year, month, day, hour, minute, 0);
          }
          catch
          {
            // An invalid date keeps the previous date, and the success message says so.
            dateNote = " The date was kept, as that day does not exist in that month.";
          }

          // Save changes via LocalService, with the old and the new name
          var selectedList = _localListSelectionComboBox?.SelectedItem as LocalDungeonList;
          // The item was already changed in place above. When no list is selected, nothing is
          // passed to LocalService and no message is shown.
          if (selectedList != null)
          {
            // oldName lets the service find the stored entry under its previous name, because
            // selectedDungeon.Name already holds the new one. The list name tells it which local
            // list holds the entry.
            if (await LocalService.UpdateDungeonAsync(selectedDungeon, selectedList.Name, oldName))
            {
              // Lokale Listen neu laden
              await RefreshLocalLists();

              // dateNote is empty unless the date was rejected, in which case the note is appended
              // to the success text.
              ShowSuccessMessage($"Dungeon '{selectedDungeon.Name}' updated successfully!{dateNote}");
            }
            else
            {
              // A false result from the service is reported here, and the edited values remain on
              // the in-memory item.
              ShowErrorMessage("Failed to update dungeon.");
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Catches failures from building or showing the dialog and from the update or refresh
        // calls, while the inner catch handles date errors on its own.
        ShowErrorMessage($"Error editing dungeon: {ex.Message}");
      }
    }
  }
#pragma warning restore CA1416
}
