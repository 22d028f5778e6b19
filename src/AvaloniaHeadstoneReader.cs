using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorriLio.AvaloniaGUI;

/// <summary>
/// Reads the values of a save and of its 125-byte headstone blocks: the inventory signature, the
/// rite presets, the dungeon table and the property layout shown in the ADVANCED tab.
/// </summary>
public static class AvaloniaHeadstoneReader
{
    // The signature, rite codes, property places and the dungeon table below are the project's own
    // stand-in values for the game's, defined once in headstone-format.md; the save-folder script
    // in stubs/ and the tests use the same values.

    /// <summary>
    /// The inventory starts where these 8 bytes are first found.
    /// </summary>
    private static readonly byte[] InventorySignature = { 0x49, 0x4E, 0x56, 0x00, 0x01, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Each rite slot is 8 bytes: seven zeros and the rite code in byte 7.
    /// </summary>
    public static readonly byte[] NO_RITE_PRESET = { 0, 0, 0, 0, 0, 0, 0, 0x00 };
    public static readonly byte[] FETID_PRESET = { 0, 0, 0, 0, 0, 0, 0, 0x01 };
    public static readonly byte[] ROTTED_PRESET = { 0, 0, 0, 0, 0, 0, 0, 0x02 };
    public static readonly byte[] CURSED_PRESET = { 0, 0, 0, 0, 0, 0, 0, 0x03 };
    public static readonly byte[] SINISTER_PRESET = { 0, 0, 0, 0, 0, 0, 0, 0x04 };

    public static readonly byte[] FOURTH_LAYER_OFF_PRESET = { 0x00 };
    public static readonly byte[] FOURTH_LAYER_ON_PRESET = { 0x01 };

    /// <summary>
    /// The editable fields of a headstone in display order: eight on the first page, two on the
    /// second.
    /// </summary>
    public static IReadOnlyList<HeadstoneProperty> Properties { get; } = new[]
    {
        new HeadstoneProperty("Map Hex", 0x00, 4),
        new HeadstoneProperty("Dungeon ID", 0x10, 4),
        new HeadstoneProperty("Fourth Layer", 0x14, 1),
        new HeadstoneProperty("Pendulum", 0x3B, 1),
        new HeadstoneProperty("Rite 1", 0x3C, 8),
        new HeadstoneProperty("Rite 2", 0x44, 8),
        new HeadstoneProperty("Rite 3", 0x4C, 8),
        new HeadstoneProperty("Rite 4", 0x54, 8),
        new HeadstoneProperty("Creator PSN", 0x5C, 16),
        new HeadstoneProperty("Character Name", 0x6C, 16)
    };

    /// <summary>
    /// One known dungeon: its type name, its poison on and off bytes for 0x3B (null without
    /// poison) and its fourth-layer open and closed bytes for 0x14 (null without a fourth layer).
    /// </summary>
    private record DungeonType(string Name, (byte On, byte Off)? Poison, (byte Open, byte Closed)? FourthLayer);

    /// <summary>
    /// Keyed by the dungeon ID, bytes 0x10 to 0x13 as uppercase hex.
    /// </summary>
    private static readonly Dictionary<string, DungeonType> Dungeons = new()
    {
        ["01010000"] = new("Pthumeru1", null, null),
        ["01040000"] = new("Pthumeru4", (0x0D, 0x0C), null),
        ["01050000"] = new("Pthumeru5", (0x0D, 0x0C), (0x01, 0x00)),
        ["02020000"] = new("Hintertomb2", (0x0A, 0x09), null),
        ["02030000"] = new("Hintertomb3", (0x0A, 0x09), (0x11, 0x10)),
        ["03040000"] = new("Loran4", null, (0x21, 0x20)),
        ["04050000"] = new("Isz5", (0x0A, 0x09), null)
    };

    /// <summary>
    /// Returns the index where the inventory signature starts, or -1 when the save has none.
    /// </summary>
    public static int FindInventoryOffset(byte[] save) => save.AsSpan().IndexOf(InventorySignature);

    /// <summary>
    /// Lines of 16 bytes, each headed by its offset from the start of the dump, for example
    /// "0010: 01 05 00 00 ...".
    /// </summary>
    public static string GenerateHexDump(byte[] data, int offset, int length)
    {
        var dump = new StringBuilder();
        for (int line = 0; line < length; line += 16)
        {
            var bytes = data.Skip(offset + line).Take(Math.Min(16, length - line));
            dump.Append($"{line:X4}: ").AppendLine(string.Join(" ", bytes.Select(b => b.ToString("X2"))));
        }
        return dump.ToString().TrimEnd();
    }

    private static DungeonType? FindDungeon(byte[] headstone) =>
        headstone.Length >= 0x14 && Dungeons.TryGetValue(Convert.ToHexString(headstone, 0x10, 4), out var dungeon) ? dungeon : null;

    /// <summary>
    /// The type name of the headstone's dungeon, or "Unknown" for an ID not in the table.
    /// </summary>
    public static string GetActualDungeonType(byte[] headstone) => FindDungeon(headstone)?.Name ?? "Unknown";

    public static bool IsPoisonPossibleForDungeon(byte[] headstone) => FindDungeon(headstone)?.Poison != null;

    /// <summary>
    /// The byte that 0x3B takes for poison on or off in this dungeon, or null when it has no
    /// poison.
    /// </summary>
    public static byte? GetPoisonByteForDungeon(byte[] headstone, bool on) =>
        FindDungeon(headstone)?.Poison is { } poison ? (on ? poison.On : poison.Off) : null;

    public static bool IsFourthLayerPossibleForDungeon(byte[] headstone) => FindDungeon(headstone)?.FourthLayer != null;

    /// <summary>
    /// "Open" when byte 0x14 holds the dungeon's open value, "Closed" otherwise, and "N/A" for a
    /// dungeon without a fourth layer.
    /// </summary>
    public static string DetectFourthLayerStatus(byte[] headstone)
    {
        if (FindDungeon(headstone)?.FourthLayer is not { } fourthLayer) return "N/A";
        return headstone[0x14] == fourthLayer.Open ? "Open" : "Closed";
    }

    /// <summary>
    /// (true, open, closed) for a dungeon ID with a fourth layer, null otherwise.
    /// </summary>
    public static (bool, byte, byte)? GetFourthLayerBytesForDungeon(string dungeonId) =>
        Dungeons.TryGetValue(dungeonId, out var dungeon) && dungeon.FourthLayer is { } fourthLayer
            ? (true, fourthLayer.Open, fourthLayer.Closed)
            : null;

    public static byte[] CreateFourthLayerBytes(byte value) => new[] { value };

    /// <summary>
    /// Parses hex digits written together or with spaces between bytes, so "AB CD" and "ABCD" both
    /// give { 0xAB, 0xCD }. An odd digit count or a non-hex character throws FormatException.
    /// </summary>
    public static byte[] HexStringToByteArray(string hex) => Convert.FromHexString(hex.Replace(" ", ""));
}
