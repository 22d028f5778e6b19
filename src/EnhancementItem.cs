/*
 * Pairs a display label with a byte array, stored by reference; ToString returns the label.
 */
namespace DorriLio.AvaloniaGUI;

public class EnhancementItem
{
    public string DisplayName { get; set; }
    public byte[] Value { get; set; }

    public EnhancementItem(string displayName, byte[] value)
    {
        DisplayName = displayName;
        Value = value;
    }

    public override string ToString() => DisplayName;
}
