using System;
using System.Linq;

namespace DorriLio.AvaloniaGUI;

/// <summary>
/// Writes a dungeon's bytes into a headstone of a save buffer, for the Dungeon Manager's Apply
/// buttons and the main window's "Use in Game".
/// </summary>
public class OnlineDungeonImporter
{
    /// <summary>
    /// headstoneSlot is 1 to 6. The headstones lie where the main window reads them: six blocks
    /// of 125 bytes starting 88328 bytes past the inventory. Returns false and leaves the buffer
    /// untouched for a slot out of range, bytes that are not 125 hex values, or a buffer too short.
    /// </summary>
    public static bool ImportDungeon(byte[] save, int inventoryOffset, int headstoneSlot, DungeonInfo dungeon)
    {
        if (headstoneSlot < 1 || headstoneSlot > 6 || inventoryOffset < 0) return false;

        byte[] bytes;
        try
        {
            bytes = dungeon.Bytes.Select(b => Convert.ToByte(b.Trim(), 16)).ToArray();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            return false;
        }
        if (bytes.Length != 125) return false;

        int headstoneOffset = inventoryOffset + 88328 + (headstoneSlot - 1) * 125;
        if (headstoneOffset + 125 > save.Length) return false;

        Array.Copy(bytes, 0, save, headstoneOffset, 125);
        return true;
    }
}
