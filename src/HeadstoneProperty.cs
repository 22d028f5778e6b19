/*
 * Immutable name, offset and length triple, fixed at construction; no values are range-checked.
 */
namespace DorriLio.AvaloniaGUI;

public class HeadstoneProperty
{
    public string Name { get; }
    public int Offset { get; }
    public int Length { get; }

    public HeadstoneProperty(string name, int offset, int length)
    {
        Name = name;
        Offset = offset;
        Length = length;
    }
}
