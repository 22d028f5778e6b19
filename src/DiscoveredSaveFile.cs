/*
 * Pairs a file path with a display label, which ToString returns for list controls to show.
 */
namespace DorriLio.AvaloniaGUI;

public class DiscoveredSaveFile
{
    public string FilePath { get; set; }
    public string DisplayName { get; set; }

    public DiscoveredSaveFile(string path, string displayName)
    {
        FilePath = path;
        DisplayName = displayName;
    }

    public override string ToString() => DisplayName;
}
