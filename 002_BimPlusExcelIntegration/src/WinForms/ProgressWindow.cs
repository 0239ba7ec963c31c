namespace BimPlusExcelIntegration.WinForms
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A small modeless window that tells the user to wait while the add-in works; its Text is the
    /// caption of the work.
    /// </summary>
    public class ProgressWindow : Form
    {
        public ProgressWindow()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ControlBox = false;
            ClientSize = new Size(280, 60);
            Controls.Add(new Label { Text = "Please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        /// <summary>Shows the window and paints it at once, as the caller keeps the UI thread busy.</summary>
        public new void Show()
        {
            base.Show();
            Refresh();
        }
    }
}
