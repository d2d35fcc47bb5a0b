/*
 * Runs the fieldbook command on a temp book and on a path never written, both supplied through
 * standard input, then checks the rewritten text, the backup, the absent temp file and both
 * messages.
 */
using System;
using System.IO;
using Xunit;

namespace MDT_Survey_Import.Tests
{
    [Collection("Host")]
    public sealed class FieldbookTests : HostTest
    {
        [Fact]
        public void EnhanceFillsEmptyDescriptionsAndKeepsBackup()
        {
            OpenDrawing();
            string book = Path.Combine(Folder, "a.fbk");
            string missing = Path.Combine(Folder, "missing.fbk");
            string original = "!FC,0,FNStart\nPO,1,1.0,2.0,\"\"\n!FC,1,FNCurb\nPO,2,1.0,2.0,\"\"\n!FC,2,FNEdge\n"
                + "!AT,TNChain,TV7\nPO,3,1.0,2.0,\"Kept\"\n!FC,3,FNTree\n";
            File.WriteAllText(book, original);
            TextReader input = Console.In;
            Console.SetIn(new StringReader(book + "\n" + missing + "\n"));
            try
            {
                new FieldbookTools().EnhanceFieldbook();
            }
            finally
            {
                Console.SetIn(input);
            }

            // PO,1 takes Curb from !FC,1, PO,2 takes Edge and TV7 from !FC,2 and the !AT line
            // below it, and Kept stays.
            Assert.Equal("!FC,0,FNStart\nPO,1,1.0,2.0,\"Curb\"\n!FC,1,FNCurb\nPO,2,1.0,2.0,\"Edge_7\"\n!FC,2,FNEdge\n"
                + "!AT,TNChain,TV7\nPO,3,1.0,2.0,\"Kept\"\n!FC,3,FNTree\n", File.ReadAllText(book));
            Assert.Equal(original, File.ReadAllText(book + ".bak"));
            Assert.False(File.Exists(book + ".tmp"));
            Assert.Contains("Enhanced: " + book, Output);
            Assert.Contains("Failed to process " + missing + ": ", Output);
        }
    }
}
