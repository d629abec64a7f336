/*
 * Keeps the add-in's user settings in one process-wide object. The object is read from a JSON file
 * under the user's roaming application-data folder and written back on request. The static
 * constructor loads the file once, before any member is first used. Every static property then
 * reads or writes a field of the shared Settings instance, so changes live only in memory until
 * Save is called. Load failures fall back to the defaults declared on Settings, and save failures
 * are swallowed, so neither reaches the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AppConfig;
public static class AppConfig
{
    /// <summary>
    /// Full path of the settings file, fixed once by the static constructor. Save recreates its
    /// folder when that folder is missing.
    /// </summary>
    private static readonly string _settingsPath;
    /// <summary>
    /// The single instance that every static property reads and writes. Load replaces it as a
    /// whole, and edits made through the properties are lost unless Save runs before the process
    /// ends.
    /// </summary>
    private static Settings _settings;

    static AppConfig()
    {
        // ApplicationData is the per-user roaming folder, so each Windows user gets their own
        // settings file.
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AnnoPro", "settings.json");
        // Any exception from reading or parsing lands in the catch. An exception escaping a static
        // constructor would make every later use of the type throw TypeInitializationException.
        try 
        { 
            Load(); 
        }
        catch (Exception) 
        { 
            // If loading fails, just use default settings
            _settings = new Settings();
        }
    }

    /// <summary>
    /// Replaces _settings from disk, and a missing file yields defaults rather than an error. JSON
    /// that names only some properties keeps the initialiser defaults for the rest, because
    /// System.Text.Json fills a new instance built by the parameterless constructor.
    /// </summary>
    private static void Load()
    {
        if (File.Exists(_settingsPath))
        {
            var json = File.ReadAllText(_settingsPath);
            _settings = JsonSerializer.Deserialize<Settings>(json);
        }
        else
        {
            _settings = new Settings();
        }
    }

    /// <summary>
    /// Writes the current settings back as indented JSON. The folder is created first because
    /// WriteAllText does not create missing directories. Errors are caught, so a caller cannot tell
    /// whether the write succeeded.
    /// </summary>
    public static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!Directory.Exists(dir)) 
            { 
                Directory.CreateDirectory(dir); 
            }
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsPath, json);
        }
        catch (Exception) 
        {
            // Silently fail settings save to avoid breaking the application
        }
    }

    /// <summary>
    /// Serialisable bag of settings whose property names become the JSON keys, so renaming one
    /// makes the stored value be ignored and the default used. Initialisers are the defaults for a
    /// fresh install and for absent keys; booleans and doubles without one start as false and 0.
    /// </summary>
    public class Settings
    {
        public bool DimDoors { get; set; } = true;
        public bool DimWindows { get; set; }
        public bool DimMullions { get; set; } = true;
        public bool DimColumns { get; set; }
        public double Length { get; set; } = 3.9;
        public double WallTolerance { get; set; } = 3.0;
        public double MinDoorWidth { get; set; }
        public bool UseCentimeters { get; set; }
        public string WindowTagTypeUniqueId { get; set; } = "";
        public double Dim1Offset { get; set; } = 9.842519685039370;
        public double Dim2Offset { get; set; } = 13.123359580052494;
        public double Dim3Offset { get; set; } = 16.404199475065617;
        public double TagOffset { get; set; } = 0.6561679790026247;  // 200mm
        public bool TagWindows { get; set; } = true;
        public double MinStructuralCoreThickness { get; set; } = 0.6561679790026247; // 200mm
        public bool UseScopeBoxMode { get; set; }
        public double MinRoomArea { get; set; } = 9.0;
        public string SpotProjectTypeUniqueId { get; set; } = "";
        public string SpotAbsoluteTypeUniqueId { get; set; } = "";
        public string RailingTagTypeUniqueId { get; set; } = "";
        public string RailingSpotTypeUniqueId { get; set; } = "";

        public string VGFilterString { get; set; } = "clearance";
        public bool VGFilterIsActive { get; set; }
        public double MinLineClearance { get; set; } = 1.3123359580052494;  // 400mm

        /// <summary>
        /// Written to the settings file like every other property. The chat panel's key dialog sets
        /// it and then calls Save, and an empty string means no key has been entered.
        /// </summary>
        public string ClaudeApiKey { get; set; } = "";
        /// <summary>
        /// Being a setting, the endpoint can be changed by editing the settings file.
        /// </summary>
        public string ClaudeApiUrl { get; set; } = "https://api.anthropic.com/v1/messages";

        public string SelectedScopeBoxUniqueId { get; set; } = "";

        public string RoomFamily1UniqueId { get; set; } = "";
        public string RoomFamily2UniqueId { get; set; } = "";
        public string RoomFamily3UniqueId { get; set; } = "";

    }

    /// <summary>
    /// Each static property from here on forwards to the same-named property of _settings. Reads
    /// therefore reflect the latest Load plus any in-memory edits, and writes persist only through
    /// Save.
    /// </summary>
    public static bool DimDoors { get => _settings.DimDoors; set => _settings.DimDoors = value; }
    public static bool DimWindows { get => _settings.DimWindows; set => _settings.DimWindows = value; }
    public static bool DimMullions { get => _settings.DimMullions; set => _settings.DimMullions = value; }
    public static bool DimColumns { get => _settings.DimColumns; set => _settings.DimColumns = value; }
    public static double Length { get => _settings.Length; set => _settings.Length = value; }
    public static double WallTolerance { get => _settings.WallTolerance; set => _settings.WallTolerance = value; }
    public static double MinDoorWidth { get => _settings.MinDoorWidth; set => _settings.MinDoorWidth = value; }
    public static bool UseCentimeters { get => _settings.UseCentimeters; set => _settings.UseCentimeters = value; }
    public static string WindowTagTypeUniqueId
    {
        get => _settings.WindowTagTypeUniqueId;
        set => _settings.WindowTagTypeUniqueId = value;
    }

    public static double Dim1Offset { get => _settings.Dim1Offset; set => _settings.Dim1Offset = value; }
    public static double Dim2Offset { get => _settings.Dim2Offset; set => _settings.Dim2Offset = value; }
    public static double Dim3Offset { get => _settings.Dim3Offset; set => _settings.Dim3Offset = value; }
    public static double TagOffset { get => _settings.TagOffset; set => _settings.TagOffset = value; }

    public static bool TagWindows { get => _settings.TagWindows; set => _settings.TagWindows = value; }

    public static double MinStructuralCoreThickness
    {
        get => _settings.MinStructuralCoreThickness;
        set => _settings.MinStructuralCoreThickness = value;
    }

    public static bool UseScopeBoxMode
    {
        get => _settings.UseScopeBoxMode;
        set => _settings.UseScopeBoxMode = value;
    }

    public static double MinRoomArea
    {
        get => _settings.MinRoomArea;
        set => _settings.MinRoomArea = value;
    }

    public static string SpotProjectTypeUniqueId
    {
        get => _settings.SpotProjectTypeUniqueId;
        set => _settings.SpotProjectTypeUniqueId = value;
    }

    public static string SpotAbsoluteTypeUniqueId
    {
        get => _settings.SpotAbsoluteTypeUniqueId;
        set => _settings.SpotAbsoluteTypeUniqueId = value;
    }

    public static string RailingTagTypeUniqueId
    {
        get => _settings.RailingTagTypeUniqueId;
        set => _settings.RailingTagTypeUniqueId = value;
    }

    public static string RailingSpotTypeUniqueId
    {
        get => _settings.RailingSpotTypeUniqueId;
        set => _settings.RailingSpotTypeUniqueId = value;
    }

    public static string VGFilterString
    {
        get => _settings.VGFilterString;
        set => _settings.VGFilterString = value;
    }

    public static bool VGFilterIsActive
    {
        get => _settings.VGFilterIsActive;
        set => _settings.VGFilterIsActive = value;
    }

    public static double MinLineClearance
    {
        get => _settings.MinLineClearance;
        set => _settings.MinLineClearance = value;
    }

    public static string ClaudeApiKey
    {
        get => _settings.ClaudeApiKey;
        set => _settings.ClaudeApiKey = value;
    }

    public static string ClaudeApiUrl
    {
        get => _settings.ClaudeApiUrl;
        set => _settings.ClaudeApiUrl = value;
    }

    public static string SelectedScopeBoxUniqueId
    {
        get => _settings.SelectedScopeBoxUniqueId;
        set => _settings.SelectedScopeBoxUniqueId = value;
    }

    public static string RoomFamily1UniqueId
    {
        get => _settings.RoomFamily1UniqueId;
        set => _settings.RoomFamily1UniqueId = value;
    }

    public static string RoomFamily2UniqueId
    {
        get => _settings.RoomFamily2UniqueId;
        set => _settings.RoomFamily2UniqueId = value;
    }

    public static string RoomFamily3UniqueId
    {
        get => _settings.RoomFamily3UniqueId;
        set => _settings.RoomFamily3UniqueId = value;
    }
}
