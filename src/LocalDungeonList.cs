/*
 * A named list of dungeons saved as one JSON file; FilePath is not serialized and is set by
 * LocalService after the list is read or written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorriLio.AvaloniaGUI;

public class LocalDungeonList  
{
    public string Name { get; set; } = "My Dungeons";
    public DateTime LastModified { get; set; } = DateTime.Now;
    
    [JsonIgnore] // Don't serialize the file path itself
    public string? FilePath { get; set; }
    public List<LocalDungeonItem> Dungeons { get; set; } = new();
    
    public override string ToString() => $"{Name} ({Dungeons.Count} dungeons)";
}
