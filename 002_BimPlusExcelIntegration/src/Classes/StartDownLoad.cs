/*
 * Asks the user, through a Yes/No message box, whether to install a new add-in version.
 * StartDownLoadClass implements IStartDownload explicitly, so StartDownload can be called only
 * through the interface. It passes the stored owner window to the static ShowQuestion, which
 * returns true only when Yes is clicked.
 */
namespace BimPlusExcelIntegration.Classes
{
    using System.Windows.Forms;

    /// <summary>
    /// Defines the start-download confirmation.
    /// </summary>
    public interface IStartDownload
    {
        /// <summary>
        /// Asks whether the new version should be installed.
        /// </summary>
        bool StartDownload();
    }

    /// <summary>
    /// Defines start-download.
    /// </summary>
    public class StartDownLoadClass : IStartDownload
    {
        private IWin32Window _window = null;

        /// <summary>
        /// Keeps callers from creating an instance without passing a window, though null can still
        /// be passed to the public constructor.
        /// </summary>
        private StartDownLoadClass()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="StartDownLoadClass"/>.
        /// </summary>
		public StartDownLoadClass(IWin32Window window)
        {
            _window = window;
        }

        bool IStartDownload.StartDownload()
        {
            // Button1 makes Yes the default button, so pressing Enter agrees to install.
            if (StartDownLoadClass.ShowQuestion("A new version of the Bimplus Excel Add-In is available.\r\nPlease install it to ensure correct data synchronization.\r\n\r\nWould you like to install this version?", MessageBoxDefaultButton.Button1, _window))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Displays a question message box.
        /// </summary>
        public static bool ShowQuestion(string message, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, IWin32Window window = null)
        {
            DialogResult result = DialogResult.Yes;
            // With no window the box has no owner; otherwise it is shown modal to the given
            // window.
            if (window == null)
            {
                result = MessageBox.Show(message, "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton);
            }
            else
            {
                result = MessageBox.Show(window, message, "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton);
            }
            if (result == DialogResult.Yes)
            {
                return true;
            }
            return false;
        }
    }
}
