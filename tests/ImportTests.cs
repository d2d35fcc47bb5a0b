/*
 * Drives the import command end to end. Each test adds COGO points to a fresh drawing and writes
 * point files into its temp folder. It then builds a survey.sqlite whose ImportEvent rows name
 * those files and their formats, opens that folder as the survey project, runs the command and
 * reads each point's property sets back. Output gathers everything written since the test began,
 * so later checks also see messages from earlier runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AECC.Interop.Survey;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MDT_Survey_Import.Tests
{
    [Collection("Host")]
    public sealed class ImportTests : HostTest
    {
        [Fact]
        public void ImportSetsPropertiesFromMdtFiles()
        {
            Document doc = OpenDrawing();
            var points = CivilApplication.ActiveDocument!.CogoPoints;
            // Point 2 has no name and is expected to match by number. The two DUP points share a
            // name, and only the later one is expected to get values.
            ObjectId named = points.Add(1, "P1");
            ObjectId unnamed = points.Add(2, "");
            ObjectId firstDup = points.Add(3, "DUP");
            ObjectId lastDup = points.Add(4, "DUP");
            // Fields after the fifth are name and value pairs. Code/Type is expected back as
            // Code_Type, the blank name and the unpaired Note add nothing, and P9 matches no
            // point.
            string first = ImportFile("a.txt",
                "P1,0,0,0,d,Owner,Smith,Code/Type,Fence",
                "2,0,0,0,d,Owner,Jones, ,Blank,Note",
                "DUP,0,0,0,d,Owner,Last",
                "P9,0,0,0,d,Owner,None",
                "P1,0,0,0,d",
                "");
            string second = ImportFile("b.txt", "P1,0,0,0,d,OWNER,Brown");
            // Only formats starting with MDT in any case are expected to count, so the plain PNEZD
            // row adds nothing, and the null and missing paths are skipped. Brown is expected over
            // Smith, and OWNER reuses the Owner definition because definition keys ignore case.
            OpenSurvey("survey", (first, "MDT PNEZD"), (second, "mdt custom"), (first, "PNEZD"),
                (null, "MDT"), (Path.Combine(Folder, "gone.txt"), "MDT"));

            new Commands().ImportAttributes();

            Assert.Equal(new Dictionary<string, object?> { ["Owner"] = "Brown", ["Code_Type"] = "Fence" }, Values(doc, named));
            Assert.Equal(new Dictionary<string, object?> { ["Owner"] = "Jones" }, Values(doc, unnamed));
            Assert.Empty(Values(doc, firstDup));
            Assert.Equal(new Dictionary<string, object?> { ["Owner"] = "Last" }, Values(doc, lastDup));
            Assert.Contains("Skipping missing file: " + Path.Combine(Folder, "gone.txt"), Output);
            Assert.Contains("Processing import event: " + second, Output);
            Assert.Contains("Processed 4 points; updated 4, unmatched 1, malformed 1 in ", Output);
        }

        [Fact]
        public void ImportReportsWhatStopsIt()
        {
            OpenDrawing(civil: false);
            new Commands().ImportAttributes();
            Assert.Contains("No Civil 3D document active.", Output);

            Document doc = OpenDrawing();
            // The open project is static and shared by every test, so it is closed here to reach
            // the no-project message.
            AeccSurveyDatabase.OpenProject(null);
            new Commands().ImportAttributes();
            Assert.Contains("No survey project open.", Output);

            AeccSurveyDatabase.OpenProject(Folder);
            new Commands().ImportAttributes();
            Assert.Contains("Survey database not found: " + Path.Combine(Folder, "survey.sqlite"), Output);

            OpenSurvey("other", ("x.txt", "PNEZD"), ("y.txt", "Leica"));
            new Commands().ImportAttributes();
            // Leica is expected before PNEZD although its row was inserted later.
            Assert.Contains("2 ImportEvent row(s) found; none matched PointFormatName prefix 'MDT'. "
                + "PointFormatName values seen: 'Leica', 'PNEZD'.", Output);
            Assert.Contains("No MDT import events found.", Output);

            ObjectId point = CivilApplication.ActiveDocument!.CogoPoints.Add(1, "P1");
            // The asterisk is refused as a definition key, so that pair is skipped on both lines
            // with one warning, while Owner on the same line still applies.
            string file = ImportFile("bad.txt", "P1,0,0,0,d,Bad*Name,1,Owner,A", "P1,0,0,0,d,Bad*Name,2");
            OpenSurvey("bad", (file, "MDT"));
            new Commands().ImportAttributes();
            Assert.Single(Output.Split("Skipping invalid property set name 'Bad*Name'").Skip(1));
            Assert.Equal(new Dictionary<string, object?> { ["Owner"] = "A" }, Values(doc, point));
        }

        private string ImportFile(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private void OpenSurvey(string name, params (string? FilePath, string Format)[] rows)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
            using (SqliteConnection con = new SqliteConnection("Data Source=" + Path.Combine(folder, "survey.sqlite")))
            {
                con.Open();
                SqliteCommand cmd = con.CreateCommand();
                cmd.CommandText = "CREATE TABLE ImportEvent(FilePath TEXT, PointFormatName TEXT)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO ImportEvent VALUES ($path, $format)";
                foreach ((string? path, string format) in rows)
                {
                    cmd.Parameters.Clear();
                    // A null path goes in as SQL NULL.
                    cmd.Parameters.AddWithValue("$path", (object?)path ?? System.DBNull.Value);
                    cmd.Parameters.AddWithValue("$format", format);
                    cmd.ExecuteNonQuery();
                }
            }
            AeccSurveyDatabase.OpenProject(folder);
        }

        /// <summary>
        /// Keys each set by its first property's name and returns that value. ToDictionary throws
        /// if two sets share that name.
        /// </summary>
        private static Dictionary<string, object?> Values(Document doc, ObjectId point)
        {
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            return PropertyDataServices.GetPropertySets(tr.GetObject(point, OpenMode.ForRead))
                .Select(id => (PropertySet)tr.GetObject(id, OpenMode.ForRead))
                .ToDictionary(set => set.Names[0], set => set.GetAt(0));
        }
    }
}
