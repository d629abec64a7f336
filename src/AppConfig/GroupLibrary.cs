/*
 * Keeps a per-user list of saved group entries as a JSON file in an application-data folder, and
 * offers a simple name prompt. GroupLibrary loads the list lazily on first access to Entries. Add,
 * Update, Remove and Rename change the in-memory list and then write the whole file straight away.
 * Entries are matched by GroupTypeUniqueId with ordinal equality and by DocumentPath
 * case-insensitively. If an existing file cannot be parsed, the error is kept and Save refuses to
 * overwrite that file.
 */
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AppConfig;

public class GroupLibraryEntry
{
    public string? GroupTypeUniqueId { get; set; }
    public string? Name { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? DocumentPath { get; set; }
    public string? RvtPath { get; set; }
}

public static class GroupLibrary
{
    public static string LibraryDir { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "AnnoPro", "GroupLibrary");
    public static string JsonPath { get; } = System.IO.Path.Combine(LibraryDir, "library.json");
    /// <summary>
    /// Null means not yet loaded, or discarded after a refused Save; the Entries getter reloads it
    /// in either case.
    /// </summary>
    private static List<GroupLibraryEntry>? _entries;
    /// <summary>Why the library file could not be read on the last Load, or null.</summary>
    private static System.Exception? _readError;

    public static List<GroupLibraryEntry> Entries
    {
        get { if (_entries == null) Load(); return _entries!; }
    }

    public static void Load()
    {
        // A missing file, unreadable or malformed JSON, or a null literal all give an empty list;
        // a file that could not be read is remembered so that Save does not overwrite it.
        _readError = null;
        if (!File.Exists(JsonPath)) { _entries = new(); return; }
        try { _entries = JsonSerializer.Deserialize<List<GroupLibraryEntry>>(File.ReadAllText(JsonPath)) ?? new(); }
        catch (System.Exception ex) { _entries = new(); _readError = ex; }
    }

    /// <summary>
    /// Unlike AppConfig.Save, IO errors propagate to the caller. A library file that could not be
    /// read is left as it is: Save throws, and the next access reads the file again.
    /// </summary>
    public static void Save()
    {
        // Trace with a corrupt file: Add appends to the empty fallback list, then Save clears
        // _entries and throws. The new entry is dropped and the next Entries access reads the file
        // again.
        if (_readError != null)
        {
            _entries = null;
            throw new IOException($"The group library {JsonPath} could not be read and was left unchanged: {_readError.Message}", _readError);
        }
        if (!Directory.Exists(LibraryDir)) Directory.CreateDirectory(LibraryDir);
        // Reads through Entries rather than _entries, so a Save before any access loads the file
        // first and writes it back intact.
        var json = JsonSerializer.Serialize(Entries, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(JsonPath, json);
    }

    public static void Add(GroupLibraryEntry entry) { Entries.Add(entry); Save(); }

    /// <summary>
    /// Upsert keyed on GroupTypeUniqueId. With [A, B], updating B replaces index 1 in place, while
    /// an unknown id is appended; only the first match is replaced.
    /// </summary>
    public static void Update(GroupLibraryEntry entry)
    {
        var idx = Entries.FindIndex(e => e.GroupTypeUniqueId == entry.GroupTypeUniqueId);
        if (idx >= 0) Entries[idx] = entry; else Entries.Add(entry);
        Save();
    }

    /// <summary>
    /// An unknown id does nothing and writes nothing. Thumbnail deletion is best effort: a failure
    /// is ignored and the entry is still removed, and File.Exists returns false for a null path.
    /// </summary>
    public static void Remove(string uniqueId)
    {
        var entry = Entries.FirstOrDefault(e => e.GroupTypeUniqueId == uniqueId);
        if (entry == null) return;
        if (File.Exists(entry.ThumbnailPath))
            try { File.Delete(entry.ThumbnailPath); } catch { }
        Entries.Remove(entry);
        Save();
    }

    /// <summary>
    /// Mutates the shared entry object, so a list returned earlier by ForDocument or Find sees the
    /// new name too.
    /// </summary>
    public static void Rename(string uniqueId, string newName)
    {
        var entry = Entries.FirstOrDefault(e => e.GroupTypeUniqueId == uniqueId);
        if (entry == null) return;
        entry.Name = newName;
        Save();
    }

    /// <summary>
    /// Returns a new list, so callers can change it without touching Entries. A null or empty path
    /// matches nothing, not even entries whose DocumentPath is null.
    /// </summary>
    public static List<GroupLibraryEntry> ForDocument(string? docPath)
    {
        if (string.IsNullOrEmpty(docPath)) return new();
        return Entries.Where(e => string.Equals(e.DocumentPath, docPath, System.StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static GroupLibraryEntry? Find(string uniqueId) => Entries.FirstOrDefault(e => e.GroupTypeUniqueId == uniqueId);
}

internal static class GroupLibraryUI
{
    /// <summary>
    /// Returns the trimmed text on OK, which may be empty, or null on Cancel, Escape or closing the
    /// window. The default name is preselected so typing replaces it.
    /// </summary>
    public static string? ShowNameDialog(string? defaultName)
    {
        var win = new System.Windows.Window
        {
            Title = "Name this group",
            Width = 320, Height = 130,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12) };
        var tb = new System.Windows.Controls.TextBox
        {
            Text = defaultName ?? string.Empty,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        tb.SelectionStart = 0;
        tb.SelectionLength = defaultName?.Length ?? 0;
        var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var ok = new System.Windows.Controls.Button { Content = "OK", Width = 70, Margin = new System.Windows.Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 70, IsCancel = true };
        bool confirmed = false;
        ok.Click += (_, __) => { confirmed = true; win.Close(); };
        cancel.Click += (_, __) => { win.Close(); };
        btns.Children.Add(ok);
        btns.Children.Add(cancel);
        panel.Children.Add(tb);
        panel.Children.Add(btns);
        win.Content = panel;
        tb.Focus();
        win.ShowDialog();
        return confirmed ? tb.Text?.Trim() : null;
    }
}
