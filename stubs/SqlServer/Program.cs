// Stand-in for SQL Server (see TdsServer.cs), as a console program.
// Usage: SqlServer [port, 1433] [database file, Backend.db] [SQL files that make a new database, in order]
using System;
using System.Linq;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new TdsServer(port, args.Length > 1 ? args[1] : "Backend.db", args.Skip(2).ToArray()).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
