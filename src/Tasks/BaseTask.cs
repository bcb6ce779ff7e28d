/*
 * Runs a derived task's Routine on its own named thread, waiting Interval milliseconds before each
 * call, until Stop signals exitEvent and joins the thread. AtFirstRun runs once per instance,
 * before the first wait; its exceptions are logged, while those from Routine are discarded.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace Garvifen.Terminal.Watchdog.Tasks
{
    public abstract class BaseTask
    {
        protected static readonly ILog Log = LogManager.GetLogger("BaseTask");

        private ManualResetEvent exitEvent = new ManualResetEvent(false);
        private Thread routineThread;
        private bool _isFirstRun = true;

        /// <summary>
        /// The wait comes before every Routine call, including the first, so with the default 1000
        /// ms the first call comes one second after Run.
        /// </summary>
        public virtual int Interval { get; } = 1000;

        protected abstract void Routine();

        public abstract string TaskName { get; }

        public virtual void Run()
        {
            // The event is reused after a reset; a closed handle is replaced with a new event so
            // the loop can still wait on it.
            if (!exitEvent.SafeWaitHandle.IsClosed)
            {
                exitEvent.Reset();
            }
            else
            {
                exitEvent = new ManualResetEvent(false);
            }
            routineThread = new Thread(RoutineInternal)
            {
                Name = this.TaskName
            };
            routineThread.Start();
        }

        public virtual void Stop()
        {
            // Join waits for the current Routine call to return, so Stop blocks for as long as
            // that call runs.
            if (routineThread != null && routineThread.IsAlive)
            {
                exitEvent.Set();
                routineThread.Join();
                routineThread = null;
            }
        }

        public virtual void AtFirstRun()
        {
        }

        private void RoutineInternal()
        {
            if (_isFirstRun)
            {
                try
                {
                    AtFirstRun();
                }
                catch (Exception e)
                {
                    Log.Error(e.Message, e);
                }

                // The flag outlives Stop and Run, so restarting the task does not call AtFirstRun
                // again.
                _isFirstRun = false;
            }

            // WaitOne returns false on timeout, which runs Routine, and true once Stop sets the
            // event, which ends the thread.
            while (!exitEvent.WaitOne(Interval, false))
            {
                try
                {
                    Routine();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
