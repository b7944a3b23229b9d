/*
 * Runs a database server through dotnet for the "StandIn" test collection, waits until its port
 * accepts connections, and kills it when xUnit disposes the shared fixture.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Gardatra.Web.PDWS.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ on the port that App.config names, with a fresh
    /// data folder, and ends it after the tests.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly Process server;

        public StandInFixture()
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            // The port is the text after the first comma of the Server setting.
            string port = ConfigurationManager.AppSettings["Server"].Split(',')[1];
            // A GUID name gives each run an empty data folder.
            string data = Path.Combine(Path.GetTempPath(), "pdws-tests-" + Guid.NewGuid().ToString("N"));
            server = Process.Start(new ProcessStartInfo("dotnet",
                string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", Path.Combine(root, "stubs", "SqlServer", "bin", "SqlServer.dll"), port, data, Path.Combine(root, "src", "Schema.sql")))
                { UseShellExecute = false });
            // Retries for about 20 seconds: failures at i 0 through 99 sleep 200 ms, and the 101st
            // failure escapes the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", int.Parse(port)))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kill does not wait for the process to exit.
            server.Kill();
        }
    }

    /// <summary>
    /// Classes marked [Collection("StandIn")] share one fixture, so the server starts once for all
    /// of them.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
