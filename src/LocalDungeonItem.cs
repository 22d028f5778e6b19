/*
 * One dungeon entry stored in a list file. CreatedDate and Creator default to the current time and
 * the OS user name, and entries deserialized without those fields also get these defaults.
 */
using System;
using System.Collections.Generic;

namespace DorriLio.AvaloniaGUI;

public class LocalDungeonItem
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> HexBytes { get; set; } = new();
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public string Creator { get; set; } = Environment.UserName;
    
    public DungeonInfo ToDungeonInfo()
    {
        return new DungeonInfo
        {
            Glyph = Name,
            Desc = $"Local dungeon: {Name} (by {Creator})",
            Bytes = HexBytes,
            Layers = new List<string> { "Local custom dungeon" }
        };
    }
    
    public override string ToString() => Name;
}
