/*
 * Polls the Kiosk API for watchdog commands, runs each one and reports its outcome. Run reads
 * CommandsDelay before base.Run, and Routine calls ExecuteCommands whenever the stamp is due.
 * After each pass, Routine moves the stamp forward by that many seconds. Each command is marked
 * Executed or Failed and that status is posted back, so one failing command does not stop the
 * others. Errors in the poll itself are only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Garvifen.BusinessObjects.WatchDog;
using Garvifen.Terminal.Watchdog.Remote;
using log4net;
using log4net.Appender;

namespace Garvifen.Terminal.Watchdog.Tasks
{
    public class RemoteControllerTask : BaseTask
    {
        protected static readonly ILog Log = LogManager.GetLogger("RemoteControllerTask");

        public override string TaskName => "RemoteControllerTask";

        private readonly APIService _apiService = new APIService();
        /// <summary>
        /// The default is DateTime.MinValue, so the first Routine call polls at once.
        /// </summary>
        private DateTime _stampCommands;
        private int _commandsDelay;

        protected override void Routine()
        {
            if (_stampCommands <= DateTime.Now)
            {
                ExecuteCommands();

                // The stamp is set after the pass ends, so the delay counts from its end. With
                // CommandsDelay 10, a pass ending at 12:00:00 allows the next one at 12:00:10.
                _stampCommands = DateTime.Now + TimeSpan.FromSeconds(_commandsDelay);
            }
        }

        public override void Run()
        {
            // This is read before base.Run so that the delay is already set when Routine can first
            // run.
            _commandsDelay = Main.Default.CommandsDelay;
            base.Run();
        }

        private void ExecuteCommands()
        {
            try
            {
                // A null reply and a count of 0 both compare as not greater than 0, so the list is
                // not fetched.
                if (!(_apiService.GetWatchDogCommandsCountToExecute()?.Count > 0))
                    return;

                foreach (var command in _apiService.GetWatchDogCommandsToExecute())
                {
                    try
                    {
                        ExecuteCommand(command);
                        command.Status = WatchDogCommandStatus.Executed;
                        Log.Info($"Команду {command.Id} ({command.Type}) виконано.");
                    }
                    catch (Exception e)
                    {
                        command.Status = WatchDogCommandStatus.Failed;
                        Log.Error($"Команду {command.Id} ({command.Type}) не виконано. {e.Message}", e);
                    }

                    // This runs for success and failure alike. If it throws, the outer catch ends
                    // the pass, and the commands left in the list are not run.
                    _apiService.SetWatchDogCommandStatus(command);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        private void ExecuteCommand(WatchDogCommand command)
        {
            // A type with no case here does nothing and is still marked Executed.
            switch (command.Type)
            {
                case WatchDogCommandType.SendLogs:
                    // Sends the file of the first log4net FileAppender. First throws when there is
                    // none, which marks the command Failed.
                    var logFile = LogManager.GetRepository().GetAppenders().OfType<FileAppender>().First().File;
                    // This sharing mode lets the read open a file that log4net still holds open
                    // for writing.
                    using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        _apiService.SendLogs(command.Id, Path.GetFileName(logFile), data.ToArray());
                    }
                    break;
                case WatchDogCommandType.SendInfo:
                    _apiService.SendInfo(new WatchDogInfo { Version = Assembly.GetExecutingAssembly().GetName().Version.ToString() });
                    break;
            }
        }
    }
}
