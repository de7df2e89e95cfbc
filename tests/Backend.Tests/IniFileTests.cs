/*
 * Writes an INI file through IniFile and checks its exact text. It also checks the read rules:
 * names match without regard to case, a missing key or file gives empty results, and reads have a
 * length limit.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WritesAndReadsAFileThroughKernel32()
        {
            string folder = Directory.CreateTempSubdirectory("ini").FullName;
            Helper.IniFile ini = new Helper.IniFile(folder + "\\Test.ini");

            ini.IniWriteValue("Server", "port", "8181");
            ini.IniWriteValue("DataBase", "SqlConnectionString", "Data Source=127.0.0.1");
            ini.IniWriteValue("Server", "port", "9191");
            ini.IniWriteValue("Server", "host", "0.0.0.0");

            // Rewriting port kept its place, sections stay in first-write order, and lines end in
            // CRLF.
            Assert.Equal("[Server]\r\nport=9191\r\nhost=0.0.0.0\r\n[DataBase]\r\nSqlConnectionString=Data Source=127.0.0.1\r\n", File.ReadAllText(Path.Combine(folder, "Test.ini")));
            Assert.Equal("9191", ini.IniReadValue("server", "PORT"));
            Assert.Equal("Data Source=127.0.0.1", ini.IniReadValue("DataBase", "SqlConnectionString"));
            Assert.Equal("", ini.IniReadValue("DataBase", "port"));
            Assert.Equal("", new Helper.IniFile(folder + "\\Missing.ini").IniReadValue("Server", "port"));
            // IniReadValues returns raw bytes, with the value followed by a NUL.
            Assert.Equal("0.0.0.0\0", Encoding.ASCII.GetString(ini.IniReadValues("Server", "host"), 0, 8));

            ini.IniWriteValue("Server", "name", new string('x', 300));
            // A 300-character value reads back cut to 254 characters.
            Assert.Equal(new string('x', 254), ini.IniReadValue("Server", "name"));
        }
    }
}
