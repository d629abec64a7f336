using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The stand-in's pick queues and dialog list are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnnoPro.Tests;

/// <summary>
/// AppConfig reads its settings once per process: the settings folder is pointed at an empty
/// temporary folder before anything touches it.
/// </summary>
internal static class TestSetup
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "annopro-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
    }

    public static Document Load(string json) => RevitStandIn.Model.Parse(json);

    public static Document LoadFile(string name) =>
        RevitStandIn.Model.Load(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>Runs a ribbon command as Revit does when its button is pressed.</summary>
    public static Result Run(Document doc, string className, out string message)
    {
        var cmd = (IExternalCommand)typeof(App).Assembly.CreateInstance(className)!;
        var data = RevitStandIn.Host.CommandData(RevitStandIn.Host.Open(doc));
        message = "";
        return cmd.Execute(data, ref message, new ElementSet());
    }

    public static Result Run(Document doc, string className) => Run(doc, className, out _);
}

[CollectionDefinition("Settings", DisableParallelization = true)]
public class SettingsCollection { }
