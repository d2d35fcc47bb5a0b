// Stand-in for the survey's COM automation classes and for their COM registration, so that the
// plug-in runs without the CAD host. Linux has no COM: Register() patches
// Marshal.GetTypeFromCLSID(Guid) with Harmony to hand back AeccSurveyApplication for its own CLSID,
// as the host's install registers it on Windows; every other CLSID goes through as before.
using System;
using System.Runtime.InteropServices;
using Autodesk.AECC.Interop.Survey;
using Autodesk.AutoCAD.Interop;
using HarmonyLib;

namespace Autodesk.AECC.Interop.Survey
{
    public sealed class AeccSurveyProject
    {
        internal AeccSurveyProject(string path)
        {
            Path = path;
        }

        /// <summary>The project's folder.</summary>
        public string Path { get; }
    }

    public sealed class AeccSurveyDatabase
    {
        private static AeccSurveyProject? _openProject;

        /// <summary>The open project, shared by every instance; null when none is open.</summary>
        public AeccSurveyProject? CurrentProject => _openProject;

        /// <summary>Opens the project in this folder for every instance, or closes it with null.</summary>
        public static void OpenProject(string? folder)
        {
            _openProject = folder is null ? null : new AeccSurveyProject(folder);
        }
    }
}

namespace Autodesk.AECC.Interop.UiSurvey
{
    public sealed class AeccSurveyDocument
    {
        public AeccSurveyDatabase Database { get; } = new AeccSurveyDatabase();
    }

    [Guid("E9390005-008A-4186-8DF9-3D5372B7DC57")]
    public sealed class AeccSurveyApplication
    {
        private static bool _registered;

        public AeccSurveyDocument ActiveDocument { get; private set; } = null!;

        public void Init(AcadApplication application)
        {
            ActiveDocument = new AeccSurveyDocument();
        }

        /// <summary>Registers this class for its CLSID; a second call does nothing.</summary>
        public static void Register()
        {
            if (_registered)
                return;
            new Harmony("stand-in.survey-com-registration").Patch(
                AccessTools.Method(typeof(Marshal), nameof(Marshal.GetTypeFromCLSID), new[] { typeof(Guid) }),
                prefix: new HarmonyMethod(typeof(AeccSurveyApplication), nameof(GetTypeFromClsidPrefix)));
            _registered = true;
        }

        private static bool GetTypeFromClsidPrefix(Guid __0, ref Type? __result)
        {
            if (__0 != typeof(AeccSurveyApplication).GUID)
                return true;
            __result = typeof(AeccSurveyApplication);
            return false;
        }
    }
}
