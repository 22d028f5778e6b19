/*
 * Raises one shared static event, with a null sender and empty arguments, to every current
 * subscriber.
 */
using System;

namespace DorriLio.AvaloniaGUI;

public static class CommandManager
{
    public static event EventHandler? RequerySuggested;

    public static void InvalidateRequerySuggested()
    {
        RequerySuggested?.Invoke(null, EventArgs.Empty);
    }
}
