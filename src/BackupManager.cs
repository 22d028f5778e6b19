/*
 * Keeps copies of a save file in a backup folder as .bak files, each paired with a same-named
 * .meta text file of key=value lines that records the source path, time, custom name and notes.
 * The folder comes from the loaded settings, or a fixed folder under Documents when none is set.
 * It is cached in a static field shared by every method and changed only by the static
 * constructor, RefreshSettings and the BackupDirectory setter. The create methods write a .bak and
 * then its .meta, and GetAllBackups reads both back into BackupInfo records. Restore, delete and
 * export act on those records. The create, restore, delete and export methods report their outcome
 * as returned strings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DorriLio.AvaloniaGUI;

public static class BackupManager
{
    // Store settings loaded from configuration
    private static AppSettings _appSettings;
    
    /// <summary>
    /// Runs once, before the first use of any member, so loading the settings and creating the
    /// folder happen on first access; a null custom directory falls back to the folder under
    /// Documents.
    /// </summary>
    static BackupManager()
    {
        // Load settings first
        _appSettings = ConfigurationManager.LoadSettings();
        
        // Make sure we use the correct backup directory
        _backupDirectory = _appSettings.CustomBackupDirectory ?? 
                          Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                              "ObsaRex Custom Chalices",
                              "Backups");
                              
        EnsureBackupDirectoryExists();
    }
    
    /// <summary>
    /// Current backup folder; GetAllBackups lists it, and the create and restore methods build
    /// their backup and metadata paths in it.
    /// </summary>
    private static string _backupDirectory;
    
    public static string BackupDirectory 
    {
        get => _backupDirectory;
        set 
        {
            // Null, empty or unchanged values are ignored, so setting the same folder again does
            // not rewrite the settings file; a new value is saved to the settings before the
            // folder is created.
            if (value != _backupDirectory && !string.IsNullOrEmpty(value))
            {
                _backupDirectory = value;
                _appSettings.CustomBackupDirectory = value;
                ConfigurationManager.SaveSettings(_appSettings);
                EnsureBackupDirectoryExists();
            }
        }
    }
    
    public static bool AutoBackupEnabled 
    {
        get => _appSettings.AutoBackupEnabled;
        set 
        {
            // Saves at once, and the cached settings object is written whole, including any other
            // values it holds.
            _appSettings.AutoBackupEnabled = value;
            ConfigurationManager.SaveSettings(_appSettings);
        }
    }
    
    // Refresh settings from configuration
    public static void RefreshSettings()
    {
        // Reloads from disk and recomputes the folder with the same fallback as the static
        // constructor, then creates the folder if it is missing.
        _appSettings = ConfigurationManager.LoadSettings();
        // Update the backup directory when settings are refreshed
        _backupDirectory = _appSettings.CustomBackupDirectory ?? 
                          Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                              "ObsaRex Custom Chalices",
                              "Backups");
        EnsureBackupDirectoryExists();
    }
    
    private static void EnsureBackupDirectoryExists()
    {
        // CreateDirectory also creates missing parent folders, and listing and creating call this
        // first, so a folder removed while the app runs is recreated.
        if (!Directory.Exists(_backupDirectory))
        {
            Directory.CreateDirectory(_backupDirectory);
        }
    }
    
    public static List<BackupInfo> GetAllBackups()
    {
        EnsureBackupDirectoryExists();
        
        var backups = new List<BackupInfo>();
        // Only *.bak files are listed, newest first by file write time; the order does not use the
        // Date recorded in the metadata.
        var backupFiles = Directory.GetFiles(_backupDirectory, "*.bak")
                                  .OrderByDescending(f => File.GetLastWriteTime(f))
                                  .ToList();
                 
        foreach (var file in backupFiles)
        {
            // These are the defaults when there is no .meta file: the file time as the date, "N/A"
            // as the custom name, no notes, and the backup's own name without .bak as the original
            // name.
            var creationDate = File.GetLastWriteTime(file);
            var customName = "N/A";
            var notes = "";
            var originalFileName = Path.GetFileNameWithoutExtension(file);
            
            // Check if there's a metadata file
            var metadataFile = file + ".meta";
            if (File.Exists(metadataFile))
            {
                // Splitting at the first '=' only lets values contain '='. A line with no '=' maps
                // its whole text to an empty value. Notes is written last and may run over several
                // lines, blank or repeated, so every line from it on is its value.
                var lines = File.ReadAllLines(metadataFile);
                int notesLine = Array.FindIndex(lines, line => line.StartsWith("Notes="));
                var metadata = lines.Take(notesLine < 0 ? lines.Length : notesLine)
                                  .Select(line => line.Split('=', 2))
                                  .ToDictionary(parts => parts[0], parts => parts.Length > 1 ? parts[1] : "");
                if (notesLine >= 0)
                {
                    // Example: lines "CustomName=x", "Notes=first", "second" give Notes "first", a
                    // newline, then "second"; the range slice removes the "Notes=" prefix from the
                    // joined text.
                    metadata["Notes"] = string.Join(Environment.NewLine, lines.Skip(notesLine))["Notes=".Length..];
                }
                
                if (metadata.ContainsKey("OriginalFile"))
                {
                    // Only the file-name part of the recorded source path is kept, so a source of
                    // C:\Saves\slot.sav shows as slot.sav.
                    originalFileName = Path.GetFileName(metadata["OriginalFile"]);
                }
                
                if (metadata.ContainsKey("CustomName") && !string.IsNullOrEmpty(metadata["CustomName"]))
                {
                    customName = metadata["CustomName"];
                }
                
                // Date is written in DateTime's default text form and parsed back the same way; if
                // parsing fails, the file's write time stays.
                if (metadata.ContainsKey("Date") && DateTime.TryParse(metadata["Date"], out DateTime backupDate))
                {
                    creationDate = backupDate;
                }
                
                if (metadata.ContainsKey("Notes") && !string.IsNullOrEmpty(metadata["Notes"]))
                {
                    notes = metadata["Notes"];
                }
            }
            
            // Example: custom name boss and original slot.sav give "boss - slot.sav (yyyy-MM-dd
            // HH:mm:ss)"; with no custom name only "slot.sav (...)" is shown. A stored CustomName
            // of N/A counts as none.
            string displayName = string.IsNullOrEmpty(customName) || customName == "N/A"
                ? $"{originalFileName} ({creationDate:yyyy-MM-dd HH:mm:ss})"
                : $"{customName} - {originalFileName} ({creationDate:yyyy-MM-dd HH:mm:ss})";
            
            backups.Add(new BackupInfo(file, displayName, creationDate, customName, notes, originalFileName));
        }
        
        return backups;
    }

    /// <summary>
    /// Returns a message either way; failure messages start with "Error", and success messages name
    /// the new backup file.
    /// </summary>
    public static async Task<string> CreateBackupAsync(string saveFilePath, string customName = "", string notes = "")
    {
        if (string.IsNullOrEmpty(saveFilePath) || !File.Exists(saveFilePath))
        {
            return "Error: Save file not found.";
        }
        
        try
        {
            EnsureBackupDirectoryExists();
            
            // Timestamps have one-second resolution and the copy overwrites, so two backups of the
            // same file with the same custom name in one second leave a single backup.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var originalFileName = Path.GetFileName(saveFilePath);
            string backupName;
            
            if (string.IsNullOrEmpty(customName))
            {
                backupName = $"{originalFileName}_{timestamp}.bak";
            }
            else
            {
                // Replace invalid filename characters
                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                {
                    // Each invalid character becomes '_': boss/fight turns into boss_fight, giving
                    // slot.sav_boss_fight_yyyyMMdd_HHmmss.bak. This cleaned name is also what the
                    // metadata stores as CustomName.
                    customName = customName.Replace(invalidChar, '_');
                }
                backupName = $"{originalFileName}_{customName}_{timestamp}.bak";
            }
            
            var backupPath = Path.Combine(_backupDirectory, backupName);
            var metadataPath = Path.Combine(_backupDirectory, $"{backupName}.meta");
            
            // The copy runs on the thread pool, and the .meta is written only after it succeeds,
            // so a failed copy leaves no metadata behind.
            await Task.Run(() => File.Copy(saveFilePath, backupPath, true));
            
            // Create metadata file
            var metadata = $"OriginalFile={saveFilePath}\r\nDate={DateTime.Now}\r\nCustomName={customName}\r\nNotes={notes}";
            await File.WriteAllTextAsync(metadataPath, metadata);
            
            return $"Backup created successfully: {backupName}";
        }
        catch (Exception ex)
        {
            return $"Error creating backup: {ex.Message}";
        }
    }

    public static async Task<string> CreateAutoBackupAsync(string saveFilePath, string operation)
    {
        // An empty string, not an error message, means nothing was done: auto-backup is off or the
        // save is missing.
        if (!AutoBackupEnabled || string.IsNullOrEmpty(saveFilePath) || !File.Exists(saveFilePath))
        {
            return string.Empty;
        }
        
        try
        {
            EnsureBackupDirectoryExists();
            
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var originalFileName = Path.GetFileName(saveFilePath);
            // Example: operation restore on slot.sav gives
            // slot.sav_auto_restore_yyyyMMdd_HHmmss.bak; the operation text goes into the file
            // name as given.
            var backupName = $"{originalFileName}_auto_{operation}_{timestamp}.bak";
            var backupPath = Path.Combine(_backupDirectory, backupName);
            var metadataPath = Path.Combine(_backupDirectory, $"{backupName}.meta");
            
            await Task.Run(() => File.Copy(saveFilePath, backupPath, true));
            
            // Create metadata file
            var metadata = $"OriginalFile={saveFilePath}\r\nDate={DateTime.Now}\r\nCustomName=Auto {operation}\r\nNotes=Automatically created before {operation}";
            await File.WriteAllTextAsync(metadataPath, metadata);
            
            return $"Auto-backup created before {operation}: {backupName}";
        }
        catch (Exception ex)
        {
            return $"Error creating auto-backup: {ex.Message}";
        }
    }

    public static async Task<string> RestoreBackupAsync(string saveFilePath, BackupInfo backup)
    {
        if (string.IsNullOrEmpty(saveFilePath) || !File.Exists(saveFilePath))
        {
            return "Error: Save file not found.";
        }
        
        if (backup == null || string.IsNullOrEmpty(backup.FilePath) || !File.Exists(backup.FilePath))
        {
            return "Error: Backup file not found.";
        }
        
        try
        {
            // Create an auto-backup of the current save before restoring
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var originalFileName = Path.GetFileName(saveFilePath);
            // The safety copy is made first, so a failure here ends the method before the save is
            // touched. It is made even when AutoBackupEnabled is off and gets no .meta, so
            // GetAllBackups lists it with its file time and no custom name.
            var autoBackupName = $"{originalFileName}_prerestore_{timestamp}.bak";
            var autoBackupPath = Path.Combine(_backupDirectory, autoBackupName);
            
            await Task.Run(() => File.Copy(saveFilePath, autoBackupPath, true));
            
            // Now restore the backup
            await Task.Run(() => File.Copy(backup.FilePath, saveFilePath, true));
            
            return $"Backup restored successfully. A backup of your previous save was created: {autoBackupName}";
        }
        catch (Exception ex)
        {
            return $"Error restoring backup: {ex.Message}";
        }
    }
    
    public static async Task<string> DeleteBackupAsync(BackupInfo backup)
    {
        // Missing files are not errors: the .bak and the .meta are each deleted only if present,
        // so success is reported even when neither existed.
        if (backup == null || string.IsNullOrEmpty(backup.FilePath))
        {
            return "Error: Invalid backup.";
        }
        
        try
        {
            if (File.Exists(backup.FilePath))
            {
                await Task.Run(() => File.Delete(backup.FilePath));
            }
            
            var metaPath = backup.FilePath + ".meta";
            if (File.Exists(metaPath))
            {
                await Task.Run(() => File.Delete(metaPath));
            }
            
            return "Backup deleted successfully.";
        }
        catch (Exception ex)
        {
            return $"Error deleting backup: {ex.Message}";
        }
    }
    
    public static async Task<string> ExportBackupAsync(BackupInfo backup, string exportPath)
    {
        if (backup == null || string.IsNullOrEmpty(backup.FilePath) || !File.Exists(backup.FilePath))
        {
            return "Error: Backup file not found.";
        }
        
        if (string.IsNullOrEmpty(exportPath) || !Directory.Exists(exportPath))
        {
            return "Error: Export directory not found.";
        }
        
        try
        {
            // Both copies keep their backup file names and overwrite same-named files in the
            // export folder; the .meta goes alongside so the pair stays together.
            var destFile = Path.Combine(exportPath, Path.GetFileName(backup.FilePath));
            await Task.Run(() => File.Copy(backup.FilePath, destFile, true));
            
            // Also copy the metadata file if it exists
            var metaPath = backup.FilePath + ".meta";
            if (File.Exists(metaPath))
            {
                var destMeta = Path.Combine(exportPath, Path.GetFileName(metaPath));
                await Task.Run(() => File.Copy(metaPath, destMeta, true));
            }
            
            return $"Backup exported successfully to: {exportPath}";
        }
        catch (Exception ex)
        {
            return $"Error exporting backup: {ex.Message}";
        }
    }
}

/// <summary>
/// Read-only record of one listed backup, built by GetAllBackups. FilePath is the .bak path that
/// restore, delete and export act on, and ToString returns DisplayName, so formatting the object as
/// text shows that label.
/// </summary>
public class BackupInfo
{
    public string FilePath { get; }
    public string DisplayName { get; }
    public DateTime CreationDate { get; }
    public string CustomName { get; }
    public string Notes { get; }
    public string OriginalFileName { get; }
    
    public BackupInfo(string filePath, string displayName, DateTime creationDate, string customName = "", string notes = "", string originalFileName = "")
    {
        FilePath = filePath;
        DisplayName = displayName;
        CreationDate = creationDate;
        CustomName = customName;
        Notes = notes;
        OriginalFileName = originalFileName;
    }
    
    public override string ToString() => DisplayName;
}
