// Does the CAD host's part, and no more: opens a drawing with the given points as the active
// document, opens the survey project folder, registers the survey COM stand-in, loads the plug-in
// as the host does, runs one command and prints the drawing's points with their property sets.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AECC.Interop.Survey;
using Autodesk.AECC.Interop.UiSurvey;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

if (args.Length is < 1 or > 3)
{
    Console.WriteLine("usage: dotnet run --project example -- COMMAND [POINTS_FILE [SURVEY_FOLDER]]");
    return 1;
}

Document doc = new Document();
Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
CivilDocument civil = CivilApplication.ActiveDocument!;
if (args.Length > 1)
{
    foreach (string line in File.ReadLines(args[1]).Where(l => l.Trim().Length > 0))
    {
        string[] fields = line.Split(',', 2);
        civil.CogoPoints.Add(uint.Parse(fields[0]), fields.Length > 1 ? fields[1].Trim() : string.Empty);
    }
}
AeccSurveyDatabase.OpenProject(args.Length > 2 ? Path.GetFullPath(args[2]) : null);
AeccSurveyApplication.Register();

Assembly plugin = Assembly.Load("MDT_Survey_Import");
var app = (IExtensionApplication)Activator.CreateInstance(
    plugin.GetCustomAttribute<ExtensionApplicationAttribute>()!.Type)!;
app.Initialize();

MethodInfo? command = plugin.GetTypes().SelectMany(t => t.GetMethods())
    .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, args[0],
        StringComparison.OrdinalIgnoreCase));
if (command is null)
    Console.Write($"Unknown command \"{args[0]}\".");
else
    command.Invoke(Activator.CreateInstance(command.DeclaringType!), null);
app.Terminate();
Console.WriteLine();

using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
{
    foreach (ObjectId id in civil.CogoPoints)
    {
        var point = (CogoPoint)tr.GetObject(id, OpenMode.ForRead);
        var values = PropertyDataServices.GetPropertySets(point)
            .Select(setId => (PropertySet)tr.GetObject(setId, OpenMode.ForRead))
            .SelectMany(set => set.Names.Select((name, i) => $"{name}={set.GetAt(i)}"));
        Console.WriteLine(string.Join(" ", values.Prepend($"{point.PointNumber},{point.PointName}")));
    }
}
return command is null ? 1 : 0;
