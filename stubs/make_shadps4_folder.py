#!/usr/bin/env python3
"""Stand-in for the shadPS4 emulator's save folder: the program reads saves that the emulator
and the game write, and neither runs here. This script writes a folder laid out like one,

    <target>/user/savedata/<profile>/CUSA00900/SPRJ0005/userdata0000
    <target>/user/savedata/<profile>/CUSA00900/SPRJ0005/userdata0001

each save holding the inventory signature and six headstones as ../shared/headstone-format.md
defines them (the project's own stand-in values, not the game's).

Usage: python3 stubs/make_shadps4_folder.py <target folder> [profile]
"""
import os
import sys

SIGNATURE = bytes([0x49, 0x4E, 0x56, 0x00, 0x01, 0x00, 0x00, 0x00])
HEADSTONES_OFFSET = 88328  # from the inventory to headstone 1
HEADSTONE_SIZE = 125
RITES = {"None": 0x00, "Fetid": 0x01, "Rotted": 0x02, "Cursed": 0x03, "Sinister": 0x04}
DUNGEON_IDS = {
    "Pthumeru1": "01010000", "Pthumeru4": "01040000", "Pthumeru5": "01050000",
    "Hintertomb2": "02020000", "Hintertomb3": "02030000", "Loran4": "03040000", "Isz5": "04050000",
}


def headstone(map_hex, dungeon, fourth_layer, pendulum, rites, creator, character):
    """One 125-byte headstone; rites are four names, the rite code in byte 7 of each slot."""
    block = bytearray(HEADSTONE_SIZE)
    block[0x00:0x04] = bytes.fromhex(map_hex)
    block[0x10:0x14] = bytes.fromhex(DUNGEON_IDS[dungeon])
    block[0x14] = fourth_layer
    block[0x3B] = pendulum
    for slot, rite in enumerate(rites):
        block[0x3C + slot * 8 + 7] = RITES[rite]
    block[0x5C:0x6C] = creator.encode("ascii").ljust(16, b"\0")[:16]
    block[0x6C:0x7C] = character.encode("ascii").ljust(16, b"\0")[:16]
    return bytes(block)


def save(inventory_offset, headstones):
    data = bytearray(inventory_offset + HEADSTONES_OFFSET + 6 * HEADSTONE_SIZE + 256)
    data[inventory_offset:inventory_offset + len(SIGNATURE)] = SIGNATURE
    for i, block in enumerate(headstones):
        start = inventory_offset + HEADSTONES_OFFSET + i * HEADSTONE_SIZE
        data[start:start + HEADSTONE_SIZE] = block
    return bytes(data)


EMPTY = bytes(HEADSTONE_SIZE)

SAVES = {
    "userdata0000": save(0x1000, [
        headstone("1D320021", "Pthumeru5", 0x01, 0x0D, ["Fetid", "Rotted", "None", "None"], "hunter_one", "Eileen"),
        headstone("2A110305", "Hintertomb3", 0x10, 0x09, ["Cursed", "None", "None", "Sinister"], "hunter_one", "Eileen"),
        headstone("3C040417", "Loran4", 0x21, 0x00, ["None", "None", "None", "None"], "hunter_two", "Alfred"),
        headstone("0B220A09", "Isz5", 0x00, 0x09, ["Fetid", "Rotted", "Cursed", "Sinister"], "hunter_two", "Alfred"),
        headstone("11000C01", "Pthumeru1", 0x00, 0x00, ["None", "Fetid", "None", "None"], "hunter_one", "Eileen"),
        EMPTY,
    ]),
    "userdata0001": save(0x2400, [
        headstone("05060708", "Pthumeru4", 0x00, 0x0D, ["Rotted", "None", "None", "None"], "hunter_three", "Djura"),
        headstone("0A0B0C0D", "Hintertomb2", 0x00, 0x0A, ["None", "None", "Cursed", "None"], "hunter_three", "Djura"),
        EMPTY,
        headstone("1D320099", "Pthumeru5", 0x00, 0x0C, ["Sinister", "Sinister", "None", "None"], "hunter_four", "Valtr"),
        headstone("21222324", "Loran4", 0x20, 0x00, ["Fetid", "None", "None", "Cursed"], "hunter_four", "Valtr"),
        headstone("31323334", "Hintertomb3", 0x11, 0x0A, ["None", "Rotted", "None", "None"], "hunter_three", "Djura"),
    ]),
}


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    target = sys.argv[1]
    profile = sys.argv[2] if len(sys.argv) > 2 else "1000"
    folder = os.path.join(target, "user", "savedata", profile, "CUSA00900", "SPRJ0005")
    os.makedirs(folder, exist_ok=True)
    for name, data in SAVES.items():
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
    print(f"Wrote {len(SAVES)} saves to {folder}")


if __name__ == "__main__":
    main()
