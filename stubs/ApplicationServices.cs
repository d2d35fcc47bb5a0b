// Stand-in for the CAD host's application, document, command line and file dialog, so that the
// plug-in runs without the host. The host's part (example/, tests/) opens a Document and makes it
// the active one; the command line is standard output, and file dialogs read standard input.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>The host's automation object.</summary>
        public static object AcadApplication { get; } = new Interop.AcadApplication();
    }

    /// <summary>An open drawing; a Civil drawing also carries a CivilDocument.</summary>
    public sealed class Document
    {
        public Document(bool civil = true)
        {
            CivilDocument = civil ? new CivilDocument() : null;
        }

        public Database Database { get; } = new Database();
        public Editor Editor { get; } = new Editor();
        internal CivilDocument? CivilDocument { get; }
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.Interop
{
    public sealed class AcadApplication
    {
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>Prompts with its title and reads file names from standard input, one a line,
    /// until an empty line or the end; only one without AllowMultiple.</summary>
    public sealed class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags
        {
            AllowMultiple = 1,
        }

        private readonly string _title;
        private readonly bool _allowMultiple;
        private readonly List<string> _fileNames = new List<string>();

        public OpenFileDialog(string title, string? defaultName, string extension, string dialogName,
            OpenFileDialogFlags flags)
        {
            _title = title;
            _allowMultiple = flags.HasFlag(OpenFileDialogFlags.AllowMultiple);
        }

        public DialogResult ShowDialog()
        {
            _fileNames.Clear();
            Console.Write($"\n{_title}: ");
            string? line;
            while ((line = Console.ReadLine()) is { Length: > 0 })
            {
                _fileNames.Add(line);
                if (!_allowMultiple)
                    break;
            }
            return _fileNames.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
        }

        public string[] GetFilenames()
        {
            return _fileNames.ToArray();
        }
    }
}
