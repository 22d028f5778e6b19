/*
 * Stores user dungeon entries in named lists, one JSON file per list in a lists folder, and writes
 * single-dungeon exports to a separate exports folder. A list's file name comes from its name
 * through SanitizeFileName, and each read rescans every *.json file, so changes on disk are seen
 * at once. Edits load the lists, change one in memory, then SaveListAsync rewrites its whole file.
 * Folder paths are computed from the cached settings on every access, so RefreshSettings takes
 * effect at once. The methods that touch files catch exceptions and report failure as false, null
 * or an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace DorriLio.AvaloniaGUI;

[UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", 
    Justification = "JSON serialization is needed for this functionality")]
public static class LocalService
{
    private static AppSettings _appSettings;
    /// <summary>
    /// A null setting means the default folder under Documents; the setting is read again on each
    /// use instead of being cached.
    /// </summary>
    private static string LocalListsPath => _appSettings.LocalDungeonsDirectory ?? 
                                          Path.Combine(
                                              Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                              "ObsaRex Custom Chalices",
                                              "Local Collections");
    private static string ExportsPath => _appSettings.LocalExportsDirectory ?? 
                                        Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                            "ObsaRex Custom Chalices",
                                            "Exports");
    /// <summary>
    /// Case-insensitive property names let files with other casing load; the reflection-based
    /// resolver supplies type metadata for reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        WriteIndented = true
    };
    
    /// <summary>
    /// Runs on first use; CreateDirectory does nothing for an existing folder and also creates
    /// missing parents.
    /// </summary>
    static LocalService()
    {
        // Load settings first
        _appSettings = ConfigurationManager.LoadSettings();
        
        // Ensure directories exist
        Directory.CreateDirectory(LocalListsPath);
        Directory.CreateDirectory(ExportsPath);
    }
    
    /// <summary>
    /// Refreshes the settings from disk to reflect any changes made in the settings window.
    /// </summary>
    public static void RefreshSettings()
    {
        _appSettings = ConfigurationManager.LoadSettings();
        
        // Update directories to reflect changes
        Directory.CreateDirectory(LocalListsPath);
        Directory.CreateDirectory(ExportsPath);
    }
    
    public static async Task<List<LocalDungeonItem>> LoadAllDungeonsAsync()
    {
        var allDungeons = new List<LocalDungeonItem>();
        
        try
        {
            // A missing lists folder makes GetFiles throw, and the outer catch turns that into an
            // empty result; files that fail to parse are skipped one by one. Dungeons from all
            // lists are concatenated, so an entry present in two lists appears twice.
            var listFiles = Directory.GetFiles(LocalListsPath, "*.json");
            
            foreach (var file in listFiles)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var list = JsonSerializer.Deserialize<LocalDungeonList>(json, DefaultJsonOptions);
                    if (list?.Dungeons != null)
                    {
                        allDungeons.AddRange(list.Dungeons);
                    }
                }
                catch (Exception)
                {
                    // skip corrupt files
                }
            }
        }
        catch (Exception)
        {
            // no files yet, return what we have (even if empty)
        }
        
        return allDungeons;
    }

    public static async Task<List<LocalDungeonList>> GetAvailableListsAsync()
    {
        var lists = new List<LocalDungeonList>();
        
        try
        {
            var listFiles = Directory.GetFiles(LocalListsPath, "*.json");
            
            foreach (var file in listFiles)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var list = JsonSerializer.Deserialize<LocalDungeonList>(json, DefaultJsonOptions);
                    if (list != null)
                    {
                        // FilePath records the file actually read, which can differ from the path
                        // SaveListAsync builds from Name if the file has another name.
                        list.FilePath = file;
                        lists.Add(list);
                    }
                }
                catch (Exception)
                {
                    // skip corrupt files
                }
            }
        }
        catch (Exception)
        {
            // no files yet, return what we have
        }
        
        return lists;
    }
    
    public static async Task<bool> SaveDungeonAsync(LocalDungeonItem dungeon, string? listName = null)
    {
        try
        {
            // A blank list name throws into the catch below, so the caller gets false.
            if (string.IsNullOrWhiteSpace(listName))
            {
                throw new ArgumentException("List name must be specified - no default list available");
            }

            // Lists match as their files do: a name that differs only in case or in invalid
            // characters is the same list, and the list of exactly that name comes first. The
            // dungeon is added without duplicate checks; ValidateName and ValidateHexData do those
            // checks.
            var fileName = SanitizeFileName(listName);
            // OrderByDescending on a bool puts true first and otherwise keeps file order, so a
            // list with exactly this name wins over one that only sanitizes to the same name, such
            // as "a/b" against "a_b".
            var list = (await GetAvailableListsAsync())
                .OrderByDescending(l => l.Name == listName)
                .FirstOrDefault(l => SanitizeFileName(l.Name).Equals(fileName, StringComparison.OrdinalIgnoreCase));
            if (list == null)
            {
                // A list file that could not be read is not replaced by a new, one-dungeon list.
                if (File.Exists(Path.Combine(LocalListsPath, fileName + ".json")))
                {
                    return false;
                }

                // Create new list
                list = new LocalDungeonList { Name = listName, Dungeons = new List<LocalDungeonItem>() };
            }

            // The dungeon is appended as given; the list is then saved under its own stored Name,
            // which can differ from listName.
            list.Dungeons.Add(dungeon);
            list.LastModified = DateTime.Now;
            
            return await SaveListAsync(list);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<List<LocalDungeonList>> LoadAllListsAsync()
    {
        return await GetAvailableListsAsync();
    }

    /// <summary>
    /// Unlike SaveDungeonAsync, this match is exact and case-sensitive; if two files hold the same
    /// Name, the first in GetFiles order is returned.
    /// </summary>
    public static async Task<LocalDungeonList?> LoadListAsync(string listName)
    {
        var lists = await GetAvailableListsAsync();
        return lists.FirstOrDefault(l => l.Name == listName);
    }

    /// <summary>
    /// Runs synchronously and wraps the result: true only when a file at the sanitized name existed
    /// and was deleted, false for a missing file or any error.
    /// </summary>
    public static Task<bool> DeleteListAsync(string listName)
    {
        try
        {
            var fileName = SanitizeFileName(listName) + ".json";
            var filePath = Path.Combine(LocalListsPath, fileName);
            
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    public static async Task<bool> RemoveDungeonFromListAsync(string listName, string dungeonName)
    {
        try
        {
            var list = await LoadListAsync(listName);
            if (list == null) return false;

            // Only the first dungeon with exactly this name is removed; when the list or the name
            // is not found, false is returned and nothing is written.
            var dungeon = list.Dungeons.FirstOrDefault(d => d.Name == dungeonName);
            if (dungeon == null) return false;

            list.Dungeons.Remove(dungeon);
            list.LastModified = DateTime.Now;
            
            return await SaveListAsync(list);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<bool> UpdateDungeonAsync(LocalDungeonItem updatedDungeon, string listName, string? originalName = null)
    {
        try
        {
            var list = await LoadListAsync(listName);
            if (list == null) return false;

            // originalName lets a rename find the entry under its old name; without it the entry
            // is looked up by the new name.
            var searchName = originalName ?? updatedDungeon.Name;
            var existingDungeon = list.Dungeons.FirstOrDefault(d => d.Name == searchName);
            if (existingDungeon == null) return false;

            // Fields are copied onto the stored entry, which stays in place; no name or hex
            // duplicate checks run here, and HexBytes then refers to the same list object as the
            // updated item.
            existingDungeon.Name = updatedDungeon.Name;
            existingDungeon.Description = updatedDungeon.Description;
            existingDungeon.CreatedDate = updatedDungeon.CreatedDate;
            existingDungeon.Creator = updatedDungeon.Creator;
            existingDungeon.HexBytes = updatedDungeon.HexBytes;
            
            list.LastModified = DateTime.Now;
            
            return await SaveListAsync(list);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<bool> SaveListAsync(LocalDungeonList list)
    {
        try
        {
            // The path is rebuilt from Name on every save, overwriting any file already there, and
            // FilePath is set only after the write succeeds.
            var fileName = SanitizeFileName(list.Name) + ".json";
            var filePath = Path.Combine(LocalListsPath, fileName);
            
            var json = JsonSerializer.Serialize(list, DefaultJsonOptions);
            await File.WriteAllTextAsync(filePath, json);
            
            // Update the file path in case it changed
            list.FilePath = filePath;
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// True means exactly 125 bytes that match no stored entry. Each byte becomes two uppercase hex
    /// digits, so {0x0A, 0xFF} gives "0AFF". That text is compared, ignoring case, with each
    /// entry's HexBytes joined without separators, so stored "0a", "ff" match.
    /// </summary>
    public static bool ValidateHexData(byte[] hexData, List<LocalDungeonItem> existingDungeons)
    {
        // Check if length is correct
        if (hexData.Length != 125)
            return false;
            
        // Convert to hex string for comparison
        var currentHex = string.Join("", hexData.Select(b => b.ToString("X2")));
        
        // Check for duplicates
        return !existingDungeons.Any(d => 
            string.Join("", d.HexBytes).Equals(currentHex, StringComparison.OrdinalIgnoreCase));
    }
    
    public static bool ValidateName(string name, List<LocalDungeonItem> existingDungeons)
    {
        // Length is measured before trimming, so "  ab " (5 characters) passes; the duplicate
        // check then compares the trimmed "ab" with existing names, ignoring case.
        if (string.IsNullOrWhiteSpace(name) || name.Length < 3 || name.Length > 50)
            return false;
            
        return !existingDungeons.Any(d => 
            d.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    
    public static async Task<string?> ExportDungeonAsync(LocalDungeonItem dungeon)
    {
        try
        {
            // The timestamp, to the second, keeps repeated exports of one dungeon apart;
            // ExportDate and Version are written alongside the dungeon fields.
            var fileName = $"{SanitizeFileName(dungeon.Name)}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            var filePath = Path.Combine(ExportsPath, fileName);
            
            var exportData = new
            {
                dungeon.Name,
                dungeon.Description,
                dungeon.Creator,
                dungeon.CreatedDate,
                dungeon.HexBytes,
                ExportDate = DateTime.Now,
                Version = "1.0"
            };
            
            var json = JsonSerializer.Serialize(exportData, DefaultJsonOptions);
            await File.WriteAllTextAsync(filePath, json);
            
            return filePath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task<LocalDungeonItem?> ImportDungeonFromFileAsync(string filePath)
    {
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            
            try
            {
                // Export files also deserialize here, since their extra ExportDate and Version
                // properties are ignored; an entry is accepted only with a non-empty Name and
                // exactly 125 hex strings.
                var directDungeon = JsonSerializer.Deserialize<LocalDungeonItem>(json, DefaultJsonOptions);
                if (directDungeon != null && !string.IsNullOrEmpty(directDungeon.Name) && directDungeon.HexBytes.Count == 125)
                {
                    return directDungeon;
                }
            }
            catch
            {
                // try the export format
            }
            
            try
            {
                // Reached when the first parse throws or fails its checks; values arrive as
                // JsonElement, and a missing Name or HexBytes key throws and ends in null. This
                // path makes no length check.
                var exportData = JsonSerializer.Deserialize<Dictionary<string, object>>(json, DefaultJsonOptions);
                if (exportData != null)
                {
                    var hexBytes = JsonSerializer.Deserialize<List<string>>(
                        (JsonElement)exportData["HexBytes"], DefaultJsonOptions);
                        
                    // A missing Description or Creator falls back to a default; CreatedDate is
                    // parsed with the current culture, and text that does not parse throws, so the
                    // import returns null.
                    return new LocalDungeonItem
                    {
                        Name = exportData["Name"].ToString() ?? "",
                        Description = exportData.ContainsKey("Description") ? 
                            exportData["Description"].ToString() ?? "Imported local dungeon" : "Imported local dungeon",
                        Creator = exportData.ContainsKey("Creator") ? 
                            exportData["Creator"].ToString() ?? Environment.UserName : Environment.UserName,
                        CreatedDate = exportData.ContainsKey("CreatedDate") ? 
                            DateTime.Parse(exportData["CreatedDate"].ToString() ?? DateTime.Now.ToString()) : DateTime.Now,
                        HexBytes = hexBytes ?? new List<string>()
                    };
                }
            }
            catch
            {
                // not a recognised format
            }
            
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Invalid characters split the name and the pieces are joined with '_', dropping empty pieces:
    /// "a/b" and "a//b" both become "a_b", "/x/" becomes "x", and a name made only of invalid
    /// characters becomes empty.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
    }
}
