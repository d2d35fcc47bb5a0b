using System;
using System.IO;
using Autodesk.AECC.Interop.UiSurvey;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MDT_Survey_Import.Tests
{
    /// <summary>Loads the plug-in once, as the host does (Initialize can run only once in a
    /// process), and registers the survey's COM class.</summary>
    public sealed class HostFixture
    {
        public HostFixture()
        {
            new Application().Initialize();
            AeccSurveyApplication.Register();
        }
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>A temp folder, the active drawing, and the command line captured.</summary>
    public abstract class HostTest : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        protected HostTest()
        {
            Directory.CreateDirectory(Folder);
            Console.SetOut(_output);
        }

        protected string Folder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected string Output => _output.ToString();

        protected static Document OpenDrawing(bool civil = true)
        {
            Document doc = new Document(civil);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
            return doc;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
