/*
 * Entry point. It configures log4net from the file beside the executable. Then, inside
 * ConsoleOutHelper.LogInLog4Net, it checks the config, installs a newer version and restarts if
 * there is one, starts the background tasks, runs a message loop without a form, and stops the
 * tasks once that loop returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Garvifen.Terminal.Watchdog.Helpers;
using Garvifen.Terminal.Watchdog.Tasks.Installers;
using log4net;
using log4net.Config;

namespace Garvifen.Terminal.Watchdog
{
    public static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger("Program");

        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));

            ConsoleOutHelper.LogInLog4Net(() =>
            {
                Log.Info("Watchdog запущено. " + ConfigHelper.CheckConfig());

                // Restarts only when the update succeeded and found a new version; otherwise this
                // build carries on.
                if (new SoftwareUpdate().UpdateApplication(out var hasUpdate) && hasUpdate)
                    RestartApplication();

                TasksInstaller.RunAllTasks();
                // With no form, the loop keeps the process alive until Application.Exit is called.
                Application.Run();
                TasksInstaller.StopAllTasks();
            }, Log);
        }

        /// <summary>
        /// Starts a new Watchdog process and ends this one at once.
        /// </summary>
        public static void RestartApplication()
        {
            Log.Info("Перезапуск Watchdog.");
            Process.Start(Application.ExecutablePath);
            Environment.Exit(0);
        }
    }
}
