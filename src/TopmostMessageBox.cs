using System.Drawing;
using System.Windows.Forms;

namespace Garvifen.Terminal.Watchdog
{
    /// <summary>
    /// Shows a MessageBox owned by a hidden 1x1 TopMost form, so the box appears above other
    /// windows.
    /// </summary>
    public static class TopmostMessageBox
    {
        /// <summary>
        /// Blocks until the user closes the box. The owner form is disposed afterwards.
        /// </summary>
        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton button)
        {
            var topmostForm = new Form
            {
                // Size 1x1
                Size = new Size(1, 1),
                // StartPosition Manual
                StartPosition = FormStartPosition.Manual
            };

            // VirtualScreen covers all monitors together.
            var rectangle = SystemInformation.VirtualScreen;

            // Place it at bottom right (not really necessary)
            // At least not out of the visible area on multiscreen systems
            topmostForm.Location = new Point(rectangle.Bottom + 10, rectangle.Right + 10);

            // Show the form (while it is hidden)
            topmostForm.Focus();
            topmostForm.BringToFront();
            topmostForm.TopMost = true;
            topmostForm.ShowInTaskbar = false;
            topmostForm.Show();

            // Pass the topmostForm as the parent of the MessageBox
            // That will show the MessageBox topmost
            var myDialogResult = MessageBox.Show(topmostForm, message, title, buttons, icon, button);

            // Clean up the form...
            topmostForm.Dispose();

            return myDialogResult;
        }
    }
}
