// SQL Server stand-in: not SQL Server. Starts the TDS server over PostgreSQL with the sample
// database loaded, for trying the library by hand.
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// The stand-in's start: loads the sample database, then serves it until stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: the port to listen on (default 14330).
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            Database.Create("sample", Path.Combine(AppContext.BaseDirectory, "sample.sql"));
            TdsServer.Listen(port);
            Console.WriteLine("SQL Server stand-in serving database 'sample' on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
