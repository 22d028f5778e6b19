/*
 * Reads and writes the app's settings object as indented JSON in a per-user application data
 * folder. Neither call throws: loading falls back to default settings when the file is missing,
 * unreadable or holds JSON null, and both calls log errors to the console.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace DorriLio.AvaloniaGUI;

[UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code",
    Justification = "JSON serialization is needed for configuration")]
public static class ConfigurationManager
{
    private static readonly string AppName = "DorriLio";
    private static readonly string ConfigFileName = "appsettings.json";
    
    /// <summary>
    /// Settings live in a DorriLio folder under the user's application data. The folder is created
    /// on every call, which does nothing once it exists.
    /// </summary>
    private static string GetConfigFilePath()
    {
        var configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppName);
            
        Directory.CreateDirectory(configPath);
        return Path.Combine(configPath, ConfigFileName);
    }
    
    public static AppSettings LoadSettings()
    {
        string configFile = GetConfigFilePath();
        
        if (!File.Exists(configFile))
            return new AppSettings();
            
        try
        {
            string json = File.ReadAllText(configFile);
            // Deserialize returns null for a JSON null literal, which also yields defaults;
            // property names must match exactly, since no options are passed.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading settings: {ex.Message}");
            return new AppSettings();
        }
    }
    
    public static void SaveSettings(AppSettings settings)
    {
        string configFile = GetConfigFilePath();
        
        try
        {
            // The whole file is rewritten on each save, and a failed write is only logged, so
            // callers get no sign of it.
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configFile, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving settings: {ex.Message}");
        }
    }
}
