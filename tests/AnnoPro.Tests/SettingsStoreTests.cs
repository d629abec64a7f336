/*
 * Checks that AppConfig settings and the group library survive a save and reload, and that each
 * falls back when its file is malformed. Settings are read back through a fresh copy of the add-in
 * assembly, and the group library through its own Load. Both tests share the Settings collection
 * with the group tests, so their file writes are not interleaved.
 */
using System.Runtime.Loader;
using AppConfig;
using Xunit;

namespace AnnoPro.Tests;

[Collection("Settings")]
public class SettingsStoreTests
{
    /// <summary>
    /// AppConfig reads its file once per process: a fresh copy of the add-in assembly reads it
    /// again, as the next Revit session would.
    /// </summary>
    static object FreshSetting(string name)
    {
        // A collectible context with no name; unloading it in finally drops the copy once the
        // value has been read.
        var context = new AssemblyLoadContext(null, isCollectible: true);
        try
        {
            var type = context.LoadFromAssemblyPath(typeof(App).Assembly.Location).GetType("AppConfig.AppConfig")!;
            return type.GetProperty(name)!.GetValue(null);
        }
        finally { context.Unload(); }
    }

    [Fact]
    public void SettingsReadBackWhatWasSavedAndFallBackOnAMalformedFile()
    {
        AppConfig.AppConfig.MinRoomArea = 12.5;
        AppConfig.AppConfig.VGFilterString = "zone";
        AppConfig.AppConfig.Save();
        // The fresh copy reads the file Save just wrote, not this process's cached values.
        Assert.Equal(12.5, FreshSetting("MinRoomArea"));
        Assert.Equal("zone", FreshSetting("VGFilterString"));
        AppConfig.AppConfig.MinRoomArea = 9.0;
        AppConfig.AppConfig.VGFilterString = "clearance";
        // Saving again with 9.0 and "clearance" means later fresh copies read these values rather
        // than the test's values.
        AppConfig.AppConfig.Save();

        var bad = Path.Combine(TestSetup.ConfigDir, "bad");
        Directory.CreateDirectory(Path.Combine(bad, "AnnoPro"));
        // A settings file cut off mid-value. The fresh copy, pointed at it through
        // XDG_CONFIG_HOME, must still load and report Length as 3.9.
        File.WriteAllText(Path.Combine(bad, "AnnoPro", "settings.json"), "{ \"Length\": ");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", bad);
        try { Assert.Equal(3.9, FreshSetting("Length")); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestSetup.ConfigDir); }
    }

    [Fact]
    public void GroupLibraryReadsBackWhatItSavedAndFallsBackOnAMalformedFile()
    {
        Directory.CreateDirectory(GroupLibrary.LibraryDir);
        var thumb = Path.Combine(GroupLibrary.LibraryDir, "g1.png");
        File.WriteAllText(thumb, "");
        GroupLibrary.Add(new GroupLibraryEntry { GroupTypeUniqueId = "g1", Name = "Bath", ThumbnailPath = thumb, DocumentPath = "C:/a.rvt" });
        // Update with an unknown id adds the entry, which is why g2 is still found after the
        // reload below.
        GroupLibrary.Update(new GroupLibraryEntry { GroupTypeUniqueId = "g2", Name = "Kitchen", DocumentPath = "C:/b.rvt" });
        GroupLibrary.Rename("g1", "Bathroom");

        GroupLibrary.Load();
        Assert.Equal("Bathroom", GroupLibrary.Find("g1")!.Name);
        // Document paths match without regard to case, and an empty path matches no entry.
        Assert.Equal(new[] { "g1" }, GroupLibrary.ForDocument("c:/A.RVT").Select(e => e.GroupTypeUniqueId));
        Assert.Empty(GroupLibrary.ForDocument(""));

        GroupLibrary.Remove("g1");
        // Remove also deletes the entry's thumbnail file.
        Assert.False(File.Exists(thumb));
        GroupLibrary.Load();
        Assert.Null(GroupLibrary.Find("g1"));
        Assert.NotNull(GroupLibrary.Find("g2"));

        // A truncated library file loads as an empty list rather than throwing.
        File.WriteAllText(GroupLibrary.JsonPath, "[{");
        GroupLibrary.Load();
        Assert.Empty(GroupLibrary.Entries);
        File.Delete(GroupLibrary.JsonPath);
    }
}
