// Stand-in of the host program (Revit): runs one ribbon command of the add-in on a model file.
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;

// Unlike Revit, where a command runs from a ribbon click inside a live session, this program runs
// one command once in a console process, and the active view, the selection and every pick are
// answered from the command line instead of by a user.
const string usage = """
usage: RevitHost MODEL.json CLASS [--view NAME] [--select ID,ID] [--pick ID,ID]... [--point X,Y,Z]... [--addin PATH]
  CLASS      full name of the command class, e.g. AnnoPro.DimBoundCmd
  --view     make the view of that name active
  --select   the current selection
  --pick     answers the next PickObject (first id its filter allows) or PickObjects (all ids)
  --point    answers the next PickPoint (feet)
  --addin    the add-in assembly (default: AnnoPro.dll beside this program)
Prints each dialog as shown, then result:, message: and the document's change journal.
""";
if (args.Length < 2 || args.Contains("--help") || args.Contains("-h")) { Console.WriteLine(usage); return args.Length < 2 ? 2 : 0; }

Document doc = Model.Load(args[0]);
UIApplication app = Host.Open(doc);
string addin = Path.Combine(AppContext.BaseDirectory, "AnnoPro.dll");
for (int i = 2; i < args.Length; i += 2)
{
    if (i + 1 == args.Length) { Console.Error.WriteLine(usage); return 2; }
    string value = args[i + 1];
    long[] Ids() => value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
    switch (args[i])
    {
        case "--view":
            app.ActiveUIDocument.ActiveView = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.Name == value).OrderBy(v => v.Id.Value).FirstOrDefault()
                ?? throw new ArgumentException("no view named " + value);
            break;
        case "--select": app.ActiveUIDocument.Selection.SetElementIds(Ids().Select(id => new ElementId(id)).ToList()); break;
        case "--pick": Picks.Elements.Enqueue(Ids()); break;
        case "--point":
            var c = value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Picks.Points.Enqueue(new XYZ(c[0], c[1], c[2]));
            break;
        case "--addin": addin = Path.GetFullPath(value); break;
        default: Console.Error.WriteLine(usage); return 2;
    }
}

string message = "";
var elements = new ElementSet();
Result result;
try
{
    result = Host.Run(Assembly.LoadFrom(addin), args[1], app, ref message, elements);
}
catch (Exception ex)
{
    // The host reports a command's unhandled exception and treats the command as failed.
    if (ex is TargetInvocationException { InnerException: not null } t) ex = t.InnerException;
    Console.WriteLine("exception: " + ex.GetType().FullName + ": " + ex.Message);
    result = Result.Failed;
}
Console.WriteLine("result: " + result);
Console.WriteLine("message: " + message?.Replace("\n", "\\n"));
if (!elements.IsEmpty) Console.WriteLine("elements: " + string.Join(",", elements.Cast<Element>().Select(e => e.Id)));
foreach (string line in Model.Journal(doc)) Console.WriteLine(line);
return 0;
