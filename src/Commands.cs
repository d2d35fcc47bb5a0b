/*
 * Copies survey attributes onto the drawing's COGO points as property sets. The command first
 * finds the active survey project folder and reads its SQLite ImportEvent table. From that table
 * it keeps the import files whose point format starts with "MDT". Next, it indexes every COGO
 * point by name and streams each file's comma-separated lines. Field 0 picks the point, and each
 * later name/value pair goes to PropertySetTools. All edits share one transaction, committed after
 * the last file. The counts and the elapsed time are reported at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Microsoft.Data.Sqlite;

namespace MDT_Survey_Import
{
    /// <summary>
    /// AutoCAD/Civil 3D commands
    /// </summary>
    internal sealed class Commands
    {
        private const string SurveyDbFileName = "survey.sqlite";
        private const string MdtFormatPrefix = "MDT";
        /// <summary>
        /// Fields 1 to 4 are never read. Attributes start at index 5, for example
        /// "P7,x,y,z,d,Owner,Smith" sets Owner to Smith.
        /// </summary>
        private const int FirstAttributeColumn = 5;

        [CommandMethod("AeccImportExtendedAttributes")]
        public void ImportAttributes()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
                return;

            Database database = doc.Database;
            Editor editor = doc.Editor;

            CivilDocument civDoc = CivilApplication.ActiveDocument;
            if (civDoc is null)
            {
                editor.WriteMessage("\nNo Civil 3D document active.");
                return;
            }

            string surveyPath = SurveyDatabaseTools.GetSurveyDatabasePath();
            if (string.IsNullOrEmpty(surveyPath))
            {
                editor.WriteMessage("\nNo survey project open.");
                return;
            }

            string sqlitePath = Path.Combine(surveyPath, SurveyDbFileName);
            if (!File.Exists(sqlitePath))
            {
                editor.WriteMessage("\nSurvey database not found: " + sqlitePath);
                return;
            }

            // An empty list also covers a failed database open, which ReadMdtImportFiles has
            // already reported.
            List<string> importFiles = ReadMdtImportFiles(sqlitePath, editor);
            if (importFiles.Count == 0)
            {
                editor.WriteMessage("\nNo MDT import events found.");
                return;
            }

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            long totalIndexed = 0;
            long totalUpdated = 0;
            long totalUnmatched = 0;
            long totalMalformed = 0;

            // All property set writes happen in this one transaction. An exception before Commit
            // leaves it uncommitted, and disposing it then aborts every change made by the run.
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                // The index is built inside the same transaction because the ObjectIds it holds
                // are later opened through tr.
                Dictionary<string, ObjectId> pointsByName = BuildPointIndex(civDoc, tr, editor, out totalIndexed);
                PropertySetTools ps = new PropertySetTools(database, tr);

                foreach (string file in importFiles)
                {
                    editor.WriteMessage("\nProcessing import event: " + file);

                    foreach (string line in File.ReadLines(file))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        string[] fields = line.Split(',');
                        // A line with five or fewer fields has no attribute column. With exactly
                        // six fields the loop below never runs, yet the line still counts as
                        // updated.
                        if (fields.Length <= FirstAttributeColumn)
                        {
                            totalMalformed++;
                            continue;
                        }

                        // The dictionary uses the default case-sensitive comparer, so field 0 must
                        // match the point name exactly.
                        if (!pointsByName.TryGetValue(fields[0], out ObjectId pointId))
                        {
                            totalUnmatched++;
                            continue;
                        }

                        // The point is opened read-only and force-opened even on a locked layer.
                        // SetProperty upgrades it to write only when it has to attach a new
                        // property set.
                        DBObject obj = tr.GetObject(pointId, OpenMode.ForRead, false, true);
                        // Steps over name/value pairs. For 8 fields, i=5 reads fields 5 and 6, and
                        // i=7 stops because 8 < 8 fails, so a trailing name with no value is
                        // ignored.
                        for (int i = FirstAttributeColumn; i + 1 < fields.Length; i += 2)
                        {
                            // Blank names are skipped, but blank values are written.
                            if (!string.IsNullOrWhiteSpace(fields[i]))
                                ps.SetProperty(obj, fields[i], fields[i + 1]);
                        }
                        // Counts lines, not distinct points, so a point named on two lines counts
                        // twice.
                        totalUpdated++;
                    }
                }

                tr.Commit();
            }

            sw.Stop();
            editor.WriteMessage($"\nProcessed {totalIndexed} points; updated {totalUpdated}, unmatched {totalUnmatched}, malformed {totalMalformed} in {sw.ElapsedMilliseconds / 1000.0:F2} s.");
        }

        /// <summary>
        /// Keys each point by PointName, or by PointNumber as text when the name is empty. Each
        /// point therefore has exactly one key. When keys repeat, the later point overwrites the
        /// earlier one. pointCount still counts every COGO point opened, duplicates included.
        /// </summary>
        private static Dictionary<string, ObjectId> BuildPointIndex(
            CivilDocument civDoc, Transaction tr, Editor ed, out long pointCount)
        {
            Dictionary<string, ObjectId> index = new Dictionary<string, ObjectId>();
            long count = 0;
            long duplicates = 0;
            foreach (ObjectId pointId in civDoc.CogoPoints)
            {
                Autodesk.Civil.DatabaseServices.CogoPoint point =
                    tr.GetObject(pointId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.CogoPoint;
                // Skips any entry that does not open as a CogoPoint.
                if (point is null)
                    continue;

                string key = !string.IsNullOrEmpty(point.PointName) ? point.PointName : point.PointNumber.ToString();
                if (index.ContainsKey(key))
                    duplicates++;
                index[key] = pointId;
                count++;
            }

            if (duplicates > 0)
                ed.WriteMessage($"\nWarning: {duplicates} duplicate point name(s); last occurrence wins.");

            pointCount = count;
            return index;
        }

        /// <summary>
        /// Returns the existing file paths from ImportEvent rows whose PointFormatName starts with
        /// "MDT", ignoring case. Rows with a null column are skipped. Missing files are reported
        /// and skipped. If the database fails to open, the list comes back empty.
        /// </summary>
        private static List<string> ReadMdtImportFiles(string sqlitePath, Editor ed)
        {
            List<string> files = new List<string>();
            using (SqliteConnection con = new SqliteConnection("Data Source=" + sqlitePath))
            {
                try
                {
                    // Only opening the connection is guarded. Errors from the query itself
                    // propagate out of the command.
                    con.Open();
                }
                catch (SqliteException ex)
                {
                    ed.WriteMessage("\nFailed to open survey database: " + ex.Message);
                    return files;
                }

                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT FilePath, PointFormatName FROM ImportEvent";
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        int rowsRead = 0;
                        // Case-insensitive, so format names that differ only in case are listed
                        // once in the diagnostic.
                        HashSet<string> formatsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        while (reader.Read())
                        {
                            rowsRead++;
                            if (reader.IsDBNull(0) || reader.IsDBNull(1))
                                continue;

                            string format = reader.GetString(1);
                            formatsSeen.Add(format);
                            if (!format.StartsWith(MdtFormatPrefix, StringComparison.OrdinalIgnoreCase))
                                continue;

                            string path = reader.GetString(0);
                            if (!File.Exists(path))
                            {
                                ed.WriteMessage("\nSkipping missing file: " + path);
                                continue;
                            }

                            files.Add(path);
                        }

                        if (files.Count == 0 && rowsRead > 0)
                        {
                            // Sorted case-insensitively and quoted, so formats PNEZ and Auto show
                            // as 'Auto', 'PNEZ'.
                            string observed = string.Join(", ",
                                formatsSeen.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                                           .Select(s => "'" + s + "'"));
                            ed.WriteMessage($"\n{rowsRead} ImportEvent row(s) found; none matched PointFormatName prefix '{MdtFormatPrefix}'. PointFormatName values seen: {observed}.");
                        }
                    }
                }
            }

            return files;
        }
    }
}
