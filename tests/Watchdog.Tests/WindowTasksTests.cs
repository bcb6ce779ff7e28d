/*
 * Tests that the watchdog's window checks find and dismiss real windows. Each test shows a message
 * box or form on its own thread and polls the check until that thread ends. The tests pass only if
 * the check reported success at least once and the window was dismissed the expected way.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Garvifen.Terminal.Watchdog;
using Garvifen.Terminal.Watchdog.Tasks;
using Xunit;

namespace Watchdog.Tests
{
    public class WindowTasksTests
    {
        /// <summary>
        /// Runs show on a UI thread of its own and calls check until that thread ends; true when check ever returned true.
        /// </summary>
        private static bool PressUntilClosed(Action show, Func<bool> check)
        {
            var ui = new Thread(() => show());
            // Windows Forms windows and message boxes need a single-threaded apartment thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            var pressed = false;
            var watch = Stopwatch.StartNew();
            // Join returns false while the thread still runs, so check is polled about every 500
            // ms until the window closes.
            while (!ui.Join(500))
            {
                // Fails the test if no check dismisses the window within 30 seconds.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the window stayed open");
                // The OR keeps pressed true once any single call has returned true.
                pressed |= check();
            }
            return pressed;
        }

        [Fact]
        public void UpdateAvailableIsAnsweredWithOK()
        {
            // With no window open yet, the check must report nothing found.
            Assert.False(CheckClickOnceWindowsTask.CheckClickOnceWindows());

            var result = DialogResult.None;
            Assert.True(PressUntilClosed(
                () => result = TopmostMessageBox.Show("A new version is available.", "Update Available", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1),
                CheckClickOnceWindowsTask.CheckClickOnceWindows));
            // OK as the box's result shows the check pressed its button.
            Assert.Equal(DialogResult.OK, result);
        }

        [Fact]
        public void ErrorReportWindowIsDismissed()
        {
            var dontSendClicked = false;
            Assert.True(PressUntilClosed(() =>
            {
                var form = new Form { Text = Main.Default.ReportWindowCaption };
                var button = new Button { Text = Main.Default.DontSendButtonCaption, Dock = DockStyle.Fill };
                // The flag is set only through the button, so closing the form some other way
                // leaves it false.
                button.Click += (s, e) => { dontSendClicked = true; form.Close(); };
                form.Controls.Add(button);
                Application.Run(form);
            }, CheckingSystemErrorWindows.CheckErrorWindows));
            Assert.True(dontSendClicked);

            // without the button the window is closed
            Assert.True(PressUntilClosed(() => Application.Run(new Form { Text = Main.Default.ReportWindowCaption }), CheckingSystemErrorWindows.CheckErrorWindows));
        }
    }
}
