/*
 * Finds the folder of the current survey project through the Survey COM interop. It creates the
 * COM object from a fixed class id and initializes it with the running AutoCAD application. It
 * then reads the current project of the active document's database. An empty string means no path:
 * either no project is open, or a step threw and the error was reported.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AECC.Interop.Survey;
using Autodesk.AECC.Interop.UiSurvey;

namespace MDT_Survey_Import
{
    internal static class SurveyDatabaseTools
    {
        public static string GetSurveyDatabasePath()
        {
            try
            {
                AeccSurveyApplication surveyApp = (AeccSurveyApplication)Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID(new Guid("E9390005-008A-4186-8DF9-3D5372B7DC57")));
                surveyApp.Init((Autodesk.AutoCAD.Interop.AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication);

                AeccSurveyProject project =
                    ((AeccSurveyDatabase)surveyApp.ActiveDocument.Database).CurrentProject;

                if (project is null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                        .WriteMessage("\nNo survey project open.");
                    return string.Empty;
                }

                return project.Path;
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage("\nFailed to access survey database: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
