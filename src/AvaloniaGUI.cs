/*
 * Defines JSON-mapped dungeon catalog types, an application settings bag, and a view model that
 * edits one headstone property as hex text. HeadstonePropertyViewModel holds the property's
 * current and proposed hex strings and reports IsModified by comparing them without spaces or
 * case. Its update command is enabled only while the proposed text is a valid hex string of
 * exactly the property's byte length. Running the command hands the view model to
 * MainWindow.UpdateSingleHeadstonePropertyAsync, which does the actual update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace DorriLio.AvaloniaGUI
{
   
   
    public class DungeonCategory
    {
        [JsonInclude] public string Name { get; set; }
        [JsonInclude] public List<DungeonInfo> Dungeons { get; set; }
        /// <summary>
        /// Builds the label from the list count: name "Farming" with 3 dungeons gives "Farming (3
        /// dungeons)".
        /// </summary>
        public string DisplayName => $"{Name} ({Dungeons.Count} dungeons)";
        public DungeonCategory(string name, List<DungeonInfo> dungeons)
        {
            Name = name;
            // A null list becomes an empty one, so DisplayName's Count does not throw for a
            // category built this way.
            Dungeons = dungeons ?? new List<DungeonInfo>();
        }
    }

    public class DungeonList
    {
        /// <summary>
        /// Each list maps to a lowercase JSON key and starts empty, so a key missing from the JSON
        /// leaves an empty list rather than null.
        /// </summary>
        [JsonInclude][JsonPropertyName("farming")] public List<DungeonInfo> Farming { get; set; } = new List<DungeonInfo>();
        [JsonInclude][JsonPropertyName("equipment")] public List<DungeonInfo> Equipment { get; set; } = new List<DungeonInfo>();
        [JsonInclude][JsonPropertyName("bloodgems")] public List<DungeonInfo> BloodGems { get; set; } = new List<DungeonInfo>();
        [JsonInclude][JsonPropertyName("testing")] public List<DungeonInfo> Testing { get; set; } = new List<DungeonInfo>();
    }

    public class DungeonInfo
    {
        [JsonInclude][JsonPropertyName("glyph")] public string Glyph { get; set; } = string.Empty;
        [JsonInclude][JsonPropertyName("bytes")] public List<string> Bytes { get; set; } = new List<string>();
        [JsonInclude][JsonPropertyName("desc")] public string Desc { get; set; } = string.Empty;
        [JsonInclude][JsonPropertyName("layers")] public List<string> Layers { get; set; } = new List<string>();
    }
   


    public class AppSettings
    {
        public string? LastShadPS4FolderPath { get; set; }
        public string? DefaultShadPS4FolderPath { get; set; }
        public string? LastSelectedIndividualSaveFilePath { get; set; }
        public string? LastCustomSaveFolderPath { get; set; }
        public string? DefaultCustomSaveFolderPath { get; set; }
        public bool UseCustomSaveFolder { get; set; } = false;
        public bool AutoBackupEnabled { get; set; } = false;
        public string? CustomBackupDirectory { get; set; }
        public string? LocalDungeonsDirectory { get; set; }
        public string? LocalExportsDirectory { get; set; }
        /// <summary>
        /// Defaults are FirstRun true, both flags off, and LastConfigUpdate set to the time the
        /// object is created.
        /// </summary>
        public bool FirstRun { get; set; } = true;
        public DateTime LastConfigUpdate { get; set; } = DateTime.Now;
        public string? ApplicationVersion { get; set; }
    }

    public class HeadstonePropertyViewModel : INotifyPropertyChanged
    {
        private readonly MainWindow _mainWindow;
        private string _currentValueHex = string.Empty;
        private string _newValueHex = string.Empty;

        public HeadstoneProperty Property { get; }
        public int Index { get; set; }

        public string CurrentValueHex
        {
            get => _currentValueHex;
            // IsModified is derived from both hex strings, so each setter also announces a change
            // to it.
            set { if (_currentValueHex != value) { _currentValueHex = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsModified)); } }
        }

        public string NewValueHex
        {
            get => _newValueHex;
            set { if (_newValueHex != value) { _newValueHex = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsModified)); } }
        }

        /// <summary>
        /// The current value as spaced uppercase hex, as the row COPY button reads it.
        /// </summary>
        public string FormattedHex => CurrentValueHex.ToUpperInvariant();

        /// <summary>
        /// Spaces and letter case are ignored, so current "0a 1b" and new "0A1B" count as
        /// unmodified, and an empty new value is never modified.
        /// </summary>
        public bool IsModified => !string.IsNullOrEmpty(NewValueHex) &&
            NewValueHex.Replace(" ", "").ToUpper() != CurrentValueHex.Replace(" ", "").ToUpper();

        public ICommand UpdatePropertyCommand { get; }

        public HeadstonePropertyViewModel(HeadstoneProperty property, MainWindow mainWindow)
        {
            Property = property;
            _mainWindow = mainWindow;
            UpdatePropertyCommand = new RelayCommand(async _ => await _mainWindow.UpdateSingleHeadstonePropertyAsync(this), _ => CanUpdate());
        }

        /// <summary>
        /// Whitespace is stripped, then exactly two hex digits per byte are required: with
        /// Property.Length 4, "01 02 03 04" passes, while seven or nine digits fail.
        /// </summary>
        private bool CanUpdate()
        {
            if (string.IsNullOrWhiteSpace(NewValueHex)) return false;
            string cleanedHex = new string(NewValueHex.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (cleanedHex.Length == Property.Length * 2)
            {
                const string allowedChars = "0123456789abcdefABCDEF";
                return cleanedHex.All(c => allowedChars.Contains(c));
            }
            return false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Only NewValueHex feeds CanUpdate, so command availability is re-queried just for
            // that property.
            if (propertyName == nameof(NewValueHex) && UpdatePropertyCommand is RelayCommand cmd) cmd.RaiseCanExecuteChanged();
        }
    }
   
}
