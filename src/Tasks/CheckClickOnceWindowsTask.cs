/*
 * Watches on each base-class tick for ClickOnce dialogs and clicks them, but calls
 * CheckClickOnceWindows only after stampClickOnce has passed. Run loads the spacing from
 * Main.Default.ClickOnceDelay before starting the base thread. CheckClickOnceWindows tries three
 * WindowManager actions in order and stops at the first that reports success.
 */
using System;
using System.Threading;
using log4net;
using WindowsHelper;

namespace Garvifen.Terminal.Watchdog.Tasks
{
    public class CheckClickOnceWindowsTask : BaseTask
    {
        public override string TaskName => "CheckClickOnceWindowsTask";

        protected override void Routine()
        {
            // stampClickOnce starts at DateTime.MinValue, so the first tick checks at once. With a
            // 3000 ms delay, later checks come about every three seconds, on the next one-second
            // tick after the stamp.
            if (stampClickOnce <= DateTime.Now)
            {
                var isWindowClickOnce = CheckClickOnceWindows();

                stampClickOnce = DateTime.Now + TimeSpan.FromMilliseconds(clickOnceDelay);

                if (isWindowClickOnce)
                {
                    // After a click the task thread pauses five seconds, which also delays a Stop
                    // waiting on Join.
                    Thread.Sleep(5000);
                    return;
                }
            }
        }

        public override void Run()
        {
            // Read before base.Run starts the thread that uses it.
            clickOnceDelay = Main.Default.ClickOnceDelay;
            base.Run();
        }

        protected static readonly ILog Log = LogManager.GetLogger("CheckClickOnceWindowsTask");

        /// <summary>
        /// Static, so every instance shares one schedule.
        /// </summary>
        private static DateTime stampClickOnce;
        private static int clickOnceDelay;

        public static bool CheckClickOnceWindows()
        {
            try
            {
                if (WindowManager.PushUpdateButton())
                {
                    Log.Info("Знайдено вікно \"Update Available\" і клікнуто ОК.");
                    return true;
                }

                if (WindowManager.PushInstallButton("Application Install - Security Warning"))
                {
                    Log.Info("Знайдено вікно \"Application Install - Security Warning\" і клікнуто Install.");
                    return true;
                }

                if (WindowManager.FindAndClickOkOnErrorWindow())
                {
                    Log.Info("Знайдено вікно \"Cannot Start Application\" і клікнуто ОК.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(e.Message, e);
            }

            // Also reached when a WindowManager call throws, after the exception is logged.
            return false;
        }
    }
}
