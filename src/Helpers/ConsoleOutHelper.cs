/*
 * Sends everything written to the console during one action into a log4net logger. LogInLog4Net
 * swaps Console.Out for a ConsoleLogWriter, subscribes to that writer's two events, runs the
 * action, then unsubscribes and puts the previous writer back. ConsoleLogWriter raises its events
 * from the string overloads of Write and WriteLine, and ConsoleWriterEventArgs carries the text.
 */
using log4net;
using System;
using System.IO;

namespace Garvifen.Terminal.Watchdog.Helpers
{
    public class ConsoleOutHelper
    {
        /// <summary>
        /// The handlers are kept in locals so that exactly these two can be detached later. With a
        /// null action, the console is swapped and restored with nothing logged.
        /// </summary>
        public static void LogInLog4Net(Action action, ILog logger)
        {
            using (var writer = new ConsoleLogWriter())
            {
                EventHandler<ConsoleWriterEventArgs> writeHandler = (sender, args) => { Write(args, logger); };
                EventHandler<ConsoleWriterEventArgs> writeLineHandler = (sender, args) => { WriteLine(args, logger); };
                writer.WriteEvent += writeHandler;
                writer.WriteLineEvent += writeLineHandler;
                var originalOut = Console.Out;
                // Subscribing happens before the swap, so the first text the action writes is
                // already logged.
                Console.SetOut(writer);

                if (action != null)
                {
                    action();
                }

                writer.WriteEvent -= writeHandler;
                writer.WriteLineEvent -= writeLineHandler;
                Console.SetOut(originalOut);
            }
        }

        /// <summary>
        /// Write and WriteLine both log at Info level, so the log does not show where line breaks
        /// fell.
        /// </summary>
        private static void Write(ConsoleWriterEventArgs args, ILog logger)
        {
            logger.Info(args.Value);
        }

        private static void WriteLine(ConsoleWriterEventArgs args, ILog logger)
        {
            logger.Info(args.Value);
        }
    }

    public class ConsoleWriterEventArgs : EventArgs
    {
        public string Value { get; private set; }

        public ConsoleWriterEventArgs(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Raises its events only from the string overloads and then calls the base behaviour. With no
    /// subscribers attached, only the base behaviour runs.
    /// </summary>
    public class ConsoleLogWriter : TextWriter
    {
        public override System.Text.Encoding Encoding
        {
            get { return Console.OutputEncoding; }
        }

        public override void Write(string value)
        {
            if (WriteEvent != null)
            {
                WriteEvent(this, new ConsoleWriterEventArgs(value));
            }
            base.Write(value);
        }

        public override void WriteLine(string value)
        {
            if (WriteLineEvent != null)
            {
                WriteLineEvent(this, new ConsoleWriterEventArgs(value));
            }
            base.WriteLine(value);
        }


        public event EventHandler<ConsoleWriterEventArgs> WriteEvent;

        public event EventHandler<ConsoleWriterEventArgs> WriteLineEvent;

    }
}
