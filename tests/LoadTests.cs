/*
 * Checks that, once the shared fixture has initialized the plug-in, Microsoft.Data.Sqlite opens a
 * file database in the temp folder and answers a query.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MDT_Survey_Import.Tests
{
    [Collection("Host")]
    public sealed class LoadTests : HostTest
    {
        [Fact]
        public void AfterInitializeSqliteOpensAndAnswers()
        {
            using SqliteConnection con = new SqliteConnection("Data Source=" + Path.Combine(Folder, "t.sqlite"));
            con.Open();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT sqlite_version()";
            Assert.StartsWith("3.", (string)cmd.ExecuteScalar()!);
        }
    }
}
