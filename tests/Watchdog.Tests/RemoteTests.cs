/*
 * Integration tests that run the Watchdog's remote code over HTTP against KioskApiServer on a free
 * loopback port. Each test instance imports the terminal certificate and its private key through
 * certmgr, and it keeps received files and logs in a fresh temp folder. Dispose removes both the
 * certificate and the folder. RunCommands points Main.Default at the server, starts
 * RemoteControllerTask, and waits up to 30 seconds until no command is New.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Garvifen.Terminal.Watchdog;
using Garvifen.Terminal.Watchdog.Remote;
using Garvifen.Terminal.Watchdog.Tasks;
using KioskApi;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Xunit;

namespace Watchdog.Tests
{
    /// <summary>
    /// The Watchdog against the Kiosk API stand-in on 127.0.0.1, with the test terminal certificate in the store.
    /// </summary>
    public class RemoteTests : IDisposable
    {
        private static readonly string Here = Path.GetDirectoryName(typeof(RemoteTests).Assembly.Location);
        /// <summary>
        /// This is the same certificate that is imported, so Dispose can remove it from the store
        /// by value.
        /// </summary>
        private readonly X509Certificate2 _certificate = new X509Certificate2(Path.Combine(Here, "terminal.cer"));
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Each test instance gets its own port and prefix, so the listeners of different tests do
        /// not share an address.
        /// </summary>
        private readonly string _prefix = $"http://127.0.0.1:{FreePort()}/api/";

        public RemoteTests()
        {
            // Mono's X509Store.Add keeps no private key: certmgr imports it (NOTES.md)
            Certmgr($"-add -c My {Path.Combine(Here, "terminal.cer")}");
            // Adds the pfx's private key to the certificate. Certificates.GetTerminalCertificate
            // takes only a certificate that has a private key.
            Certmgr($"-importKey -c -p watchdog My {Path.Combine(Here, "terminal.pfx")}");
        }

        private static void Certmgr(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("certmgr", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The output is read to its end before WaitForExit, so a full redirected pipe
                // cannot stall certmgr.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_certificate);
            }
            Directory.Delete(_folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so that the
            // test server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private KioskApiServer StartServer(List<Command> commands)
        {
            var server = new KioskApiServer(_prefix, commands, Path.Combine(_folder, "received"));
            server.Start();
            return server;
        }

        /// <summary>
        /// Runs RemoteControllerTask against the stand-in until none of the commands is New.
        /// </summary>
        private List<Command> RunCommands(params Command[] commands)
        {
            var server = StartServer(commands.ToList());
            // The indexer changes the setting in memory only. It is set before the task is created
            // because the task builds its APIService in a field initializer.
            Main.Default["KioskApiUrls"] = _prefix;
            var task = new RemoteControllerTask();
            try
            {
                task.Run();
                var watch = Stopwatch.StartNew();
                // Checks every 200 ms. After 30 s it stops waiting, and the asserts see whatever
                // statuses the server holds.
                while (server.Commands.Any(x => x.Status == CommandStatus.New) && watch.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(200);
            }
            finally
            {
                // Stopping in finally keeps a task from polling a closed listener after the test.
                task.Stop();
                server.Stop();
            }
            // The server's own list, whose statuses were changed by the task's
            // SetWatchDogCommandStatus posts.
            return server.Commands;
        }

        [Fact]
        public void RemoteControllerTaskSendsTheLogAndTheInfo()
        {
            // With only this appender configured, it is the FileAppender that SendLogs finds, so
            // this file is uploaded.
            var log = new FileAppender { File = Path.Combine(_folder, "Watchdog.log"), Layout = new SimpleLayout() };
            log.ActivateOptions();
            BasicConfigurator.Configure(log);
            // A unique line must come back in the uploaded copy, which shows that the file's
            // content was sent and not only its name.
            var marker = Guid.NewGuid().ToString();
            LogManager.GetLogger("Tests").Info(marker);
            try
            {
                Assert.All(RunCommands(new Command { Id = 7, Type = CommandType.SendLogs }, new Command { Id = 8, Type = CommandType.SendInfo }),
                    x => Assert.Equal(CommandStatus.Executed, x.Status));
            }
            finally
            {
                // Removes the appender so that it does not reach other tests and its file is
                // released.
                LogManager.ResetConfiguration();
            }

            // The server gunzips the upload and names it by the command id and file name: 7 and
            // Watchdog.log.
            Assert.Contains(marker, File.ReadAllText(Path.Combine(_folder, "received", "7-Watchdog.log")));
            // The gunzipped SendWatchDogInfo body must carry this assembly's version.
            Assert.Contains(typeof(Main).Assembly.GetName().Version.ToString(), File.ReadAllText(Path.Combine(_folder, "received", "info.json")));
        }

        [Fact]
        public void CommandThatThrowsComesBackFailed()
        {
            // with no file appender there is no log to send
            LogManager.ResetConfiguration();
            // First in ExecuteCommand throws, so the single command is posted back as Failed.
            Assert.Equal(CommandStatus.Failed, RunCommands(new Command { Id = 9, Type = CommandType.SendLogs }).Single().Status);
        }

        [Fact]
        public void APIServiceFailsOverAndRenewsARejectedToken()
        {
            var commands = new List<Command> { new Command { Id = 1, Type = CommandType.SendInfo } };
            var server = StartServer(commands);
            // The first address is a free port with no listener, so the call has to move on to the
            // second.
            Main.Default["KioskApiUrls"] = $"http://127.0.0.1:{FreePort()}/api/;{_prefix}";
            var service = new APIService();
            try
            {
                Assert.Equal(1, service.GetWatchDogCommandsCountToExecute().Count);

                // a new server knows none of the tokens issued before
                server.Stop();
                // The same list is served, but with an empty token set. The old token now gets
                // 401, so the call can only succeed after fetching a new one.
                server = StartServer(commands);
                Assert.Equal(1, service.GetWatchDogCommandsCountToExecute().Count);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
