using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    // The SQL Server stand-in on the port of the project's Config.ini, on a new database made from the schema and sample data.
    public sealed class SqlServerFixture : IDisposable
    {
        public static readonly string ConnectionString = new Helper.IniFile(Path.Combine(AppContext.BaseDirectory, "Config.ini")).IniReadValue("DataBase", "SqlConnectionString");
        private readonly SqlServer.TdsServer server;

        public SqlServerFixture()
        {
            string database = Path.Combine(Directory.CreateTempSubdirectory("sqlserver").FullName, "Backend.db");
            int port = int.Parse(new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1]);
            server = new SqlServer.TdsServer(port, database, Path.Combine(AppContext.BaseDirectory, "Schema.sql"), Path.Combine(AppContext.BaseDirectory, "SampleData.sql"));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    // Everything that needs the stand-in, or the program's port, runs in turn.
    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
