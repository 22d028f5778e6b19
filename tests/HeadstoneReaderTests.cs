/*
 * Tests the static helpers of AvaloniaHeadstoneReader on byte arrays built by SaveFormat, then
 * checks one edited save through the running main window. The last test writes its changed save to
 * Save0 before StartAsync, so the window reads the changed byte.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DorriLio.AvaloniaGUI.Tests;

/// <summary>
/// The reader's rules that the headstone view rests on.
/// </summary>
public class HeadstoneReaderTests : AppTest
{
    [Fact]
    public void Inventory_is_found_at_the_first_signature_and_absent_gives_minus_one()
    {
        var save = new byte[64];
        SaveFormat.Signature.CopyTo(save, 20);
        SaveFormat.Signature.CopyTo(save, 40);
        Assert.Equal(20, AvaloniaHeadstoneReader.FindInventoryOffset(save));
        // A 27-byte prefix keeps at most seven bytes of the copy at 20 and none of the copy at 40,
        // so no full match is left and the reader must answer -1.
        Assert.Equal(-1, AvaloniaHeadstoneReader.FindInventoryOffset(save[..27]));
    }

    /// <summary>
    /// The Loran4 row gives "Closed" for 0x01 where Pthumeru5 gives "Open", so the status depends
    /// on the dungeon as well as the byte. A dungeon without a fourth layer is "N/A" whatever the
    /// byte holds.
    /// </summary>
    [Theory]
    [InlineData("01050000", 0x01, "Pthumeru5", true, true, "Open")]
    [InlineData("01050000", 0x00, "Pthumeru5", true, true, "Closed")]
    [InlineData("03040000", 0x01, "Loran4", false, true, "Closed")]
    [InlineData("04050000", 0x01, "Isz5", true, false, "N/A")]
    [InlineData("01010000", 0x00, "Pthumeru1", false, false, "N/A")]
    [InlineData("09090909", 0x00, "Unknown", false, false, "N/A")]
    public void Poison_and_fourth_layer_follow_the_dungeon_type(string id, byte fourthLayer, string type, bool poison, bool hasFourthLayer, string status)
    {
        var headstone = SaveFormat.Headstone(id, fourthLayer, 0x00);
        Assert.Equal(type, AvaloniaHeadstoneReader.GetActualDungeonType(headstone));
        Assert.Equal(poison, AvaloniaHeadstoneReader.IsPoisonPossibleForDungeon(headstone));
        Assert.Equal(hasFourthLayer, AvaloniaHeadstoneReader.IsFourthLayerPossibleForDungeon(headstone));
        Assert.Equal(hasFourthLayer, AvaloniaHeadstoneReader.GetFourthLayerBytesForDungeon(id) != null);
        Assert.Equal(status, AvaloniaHeadstoneReader.DetectFourthLayerStatus(headstone));
    }

    [Fact]
    public void Hex_parses_with_and_without_spaces_and_refuses_odd_or_non_hex_text()
    {
        Assert.Equal(new byte[] { 0xAB, 0xCD }, AvaloniaHeadstoneReader.HexStringToByteArray("AB CD"));
        Assert.Equal(new byte[] { 0xAB, 0xCD }, AvaloniaHeadstoneReader.HexStringToByteArray("abcd"));
        Assert.Throws<FormatException>(() => AvaloniaHeadstoneReader.HexStringToByteArray("ABC"));
        Assert.Throws<FormatException>(() => AvaloniaHeadstoneReader.HexStringToByteArray("XY"));
    }

    [Fact]
    public void Hex_dump_gives_sixteen_bytes_a_line_with_the_offset_from_its_start()
    {
        var data = new byte[40];
        data[10 + 16] = 0xFF;
        // Worked case: 20 bytes from offset 10 make one line of 16 and one of 4. The FF at
        // absolute 26 is relative byte 16, so it opens the second line, labelled 0010 in hex.
        string[] lines = AvaloniaHeadstoneReader.GenerateHexDump(data, 10, 20).Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.Equal("0010: FF 00 00 00", lines[1]);
    }

    [AvaloniaFact]
    public async Task An_unknown_rite_code_shows_as_none()
    {
        var save = SaveFormat.Save();
        // The byte written here is the one the join-requirements text shows first. Code 07 has no
        // rite name, so slot 1 falls back to "None" while the text still prints the raw code.
        save[SaveFormat.HeadstoneOffset(0) + 0x3C + 7] = 0x07;
        System.IO.File.WriteAllBytes(Save0, save);
        var window = await StartAsync(0);
        Assert.Equal("None", Find<ComboBox>(window, "RiteSlot1ComboBox").SelectedItem!.ToString());
        Assert.StartsWith("Join Requirements: 07 None | 02 Rotted", Find<TextBlock>(window, "JoinReqsHexInfoTextBlock").Text);
    }
}
