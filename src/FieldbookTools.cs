/*
 * Adds feature names to the records of one or more user-chosen .fbk field books. Each file is read
 * whole into an array and edited in place. A name is built for each "!FC" line and put into the
 * empty quoted pair of the line just above it. The result is written to a temporary file, which
 * then replaces the original and leaves a .bak copy of the previous content. A failure in one file
 * is reported, and the next file is still processed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using OpenFileDialog = Autodesk.AutoCAD.Windows.OpenFileDialog;

namespace MDT_Survey_Import
{
    /// <summary>
    /// Editor commands
    /// </summary>
    internal sealed class FieldbookTools
    {
        private const string FeatureCodeMarker = "!FC";
        private const string ChainMarker = "!AT,TNChain";
        private const string FeatureNamePrefix = "FN";
        private const string ChainValuePrefix = "TV";
        private const string EmptyQuotePlaceholder = "\"\"";

        [CommandMethod("AeccEnhanceFieldbook")]
        public void EnhanceFieldbook()
        {
            OpenFileDialog dialog = new OpenFileDialog(
                "Open Field Book",
                null,
                "fbk",
                "MDTEnhanceFieldbook",
                OpenFileDialog.OpenFileDialogFlags.AllowMultiple);

            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            foreach (string fileName in dialog.GetFilenames())
            {
                try
                {
                    ProcessFieldbook(fileName);
                    ed?.WriteMessage($"\nEnhanced: {fileName}");
                }
                catch (System.Exception ex)
                {
                    ed?.WriteMessage($"\nFailed to process {fileName}: {ex.Message}");
                }
            }
        }

        private static void ProcessFieldbook(string fileName)
        {
            string[] lines = File.ReadAllLines(fileName);

            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith(FeatureCodeMarker) || i == 0)
                    continue;

                string[] fcLine = lines[i].Split(',');
                if (fcLine.Length < 3)
                    continue;

                // Removes every "FN" in the third field, not only a leading one, so "FNWALL"
                // becomes "WALL".
                string featureName = fcLine[2].Replace(FeatureNamePrefix, string.Empty);

                // When the next line is a chain attribute such as "!AT,TNChain,TV3", its "3" is
                // appended: "WALL_3".
                if (i + 1 < lines.Length && lines[i + 1].StartsWith(ChainMarker))
                {
                    string[] chainLine = lines[i + 1].Split(',');
                    if (chainLine.Length >= 3)
                        featureName = featureName + "_" + chainLine[2].Replace(ChainValuePrefix, string.Empty);
                }

                // Fills every "" on the line above. A line without one stays unchanged.
                lines[i - 1] = lines[i - 1].Replace(EmptyQuotePlaceholder, "\"" + featureName + "\"");
            }

            string tempPath = fileName + ".tmp";
            string backupPath = fileName + ".bak";
            try
            {
                File.WriteAllLines(tempPath, lines);
                // File.Replace needs the original file to exist. On success the temporary file
                // becomes the field book.
                File.Replace(tempPath, fileName, backupPath);
            }
            finally
            {
                // Removes the temporary file if writing or replacing failed. After a successful
                // replace it no longer exists.
                TryDeleteQuietly(tempPath);
            }
        }

        /// <summary>
        /// Only IO and access errors are swallowed, so a failed cleanup inside the finally block
        /// cannot replace the exception being thrown.
        /// </summary>
        private static void TryDeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
