/*
 * Periodically asks WindowManager.PushErrorWindowOKButton to dismiss an error window, then logs
 * its header and the button used. Routine follows the same schedule as the ClickOnce task: the
 * check runs only once _stampErrorWindow has passed, then the stamp moves errorWindowDelay
 * milliseconds ahead, a value loaded from Main.Default.ErrorWindowDelay in Run.
 */
using System;
using System.Threading;
using log4net;
using WindowsHelper;

namespace Garvifen.Terminal.Watchdog.Tasks
{
    public class CheckingSystemErrorWindows : BaseTask
    {
        protected static readonly ILog Log = LogManager.GetLogger("CheckingSystemErrorWindows");

        public override string TaskName => "CheckingSystemErrorWindows";

        /// <summary>
        /// Static while the delay is per instance, so all instances share one next-check time.
        /// </summary>
        static DateTime _stampErrorWindow;
        int errorWindowDelay;

        protected override void Routine()
        {
            if (_stampErrorWindow <= DateTime.Now)
            {
                var isErrorWindow = CheckErrorWindows();

                _stampErrorWindow = DateTime.Now + TimeSpan.FromMilliseconds(errorWindowDelay);

                if (isErrorWindow)
                {
                    // Pauses the task thread five seconds after a dismissed window.
                    Thread.Sleep(5000);
                    return;
                }
            }
        }

        public override void Run()
        {
            errorWindowDelay = Main.Default.ErrorWindowDelay;
            base.Run();
        }

        public static bool CheckErrorWindows()
        {
            try
            {
                if (WindowManager.PushErrorWindowOKButton(out var header, out var closed))
                {
                    // closed selects the logged word: "close" when true, "OK" otherwise.
                    Log.Info($"Знайдено вікно \"{header}\" і клікнуто {(closed ? "close" : "OK")}.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(e.Message, e);
            }

            return false;
        }
    }
}
