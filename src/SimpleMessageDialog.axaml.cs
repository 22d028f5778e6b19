using Avalonia.Controls; // Required for Window
using Avalonia.Interactivity; // Required for RoutedEventArgs
using Avalonia.Threading; // For Dispatcher
using System; // For Action
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input; // For ICommand

namespace DorriLio.AvaloniaGUI;

/// <summary>
/// Pairs a caption with a command that runs an action and then closes its dialog.
/// </summary>
public class DialogButtonInfo // Helper class for button data
{
    public string Text { get; }
    public ICommand Command { get; }
    public object CommandParameter { get; } // Optional: if commands need parameters

    // Constructor for synchronous actions
    public DialogButtonInfo(string text, Action action, SimpleMessageDialog dialog)
    {
        Text = text;
        Command = new RelayCommand(
            (_) =>
            {
                // A null action is skipped and the button only closes the dialog.
                action?.Invoke();
                dialog.Close();
            },
            null
        );
    }

    // Constructor for asynchronous actions
    public DialogButtonInfo(string text, Func<Task> asyncAction, SimpleMessageDialog dialog)
    {
        Text = text;
        Command = new RelayCommand(
            async (_) =>
            {
                if (asyncAction != null)
                {
                    // Close runs only after the awaited action finishes; if it throws, Close is
                    // not reached and the window stays open.
                    await asyncAction();
                }

                dialog.Close();
            },
            null
        );
    }
}

public partial class SimpleMessageDialog : Window
{
    public string TitleText { get; set; } = "Dialog";
    public string MessageText { get; set; } = "Message";
    public ObservableCollection<DialogButtonInfo> Buttons { get; } = new ObservableCollection<DialogButtonInfo>();

    // Constructor for Avalonia previewer and default instantiation
    public SimpleMessageDialog()
    {
        InitializeComponent();
        // Buttons is always empty here, so OK always comes first and AddButton appends after it.
        if (Buttons.Count == 0)
        { // Default OK button if none are added by other constructors
            Buttons.Add(new DialogButtonInfo("OK", () => { }, this));
        }
        DataContext = this;
    }

    // Constructor with title and message
    public SimpleMessageDialog(string title, string message)
    {
        InitializeComponent();
        TitleText = title;
        MessageText = message;
        // Set after TitleText and MessageText because they raise no change notification, so
        // bindings read them only once the data context is set.
        DataContext = this;
        if (Buttons.Count == 0)
        {
            Buttons.Add(new DialogButtonInfo("OK", () => { }, this));
        } // Default OK button
    }

    // Method to add a button
    public void AddButton(string text, Action action)
    {
        // Buttons is observable, so buttons added after the data context is set still appear.
        Buttons.Add(new DialogButtonInfo(text, action, this));
    }

    public void AddButton(string text, Func<Task> asyncAction)
    {
        Buttons.Add(new DialogButtonInfo(text, asyncAction, this));
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(); // Close the dialog
    }

    // Static helper that shows the dialog modally over the given owner.
    public static async Task ShowDialogAsync(Window owner, string title, string message)
    {
        var dialog = new SimpleMessageDialog(title, message);
        if (dialog.Buttons.Count == 0)
        {
            dialog.AddButton("OK", () => { });
        }
        await dialog.ShowDialog(owner);
    }
}
