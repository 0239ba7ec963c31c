/*
 * Shows information messages through MessageBox, tied to an owner window when one is given, and
 * passes questions, with their default button and owner, on to StartDownLoadClass.ShowQuestion,
 * returning its answer.
 */
namespace BimPlusExcelIntegration.Classes
{
    using System.Windows.Forms;

    /// <summary>
    /// Shows the add-in's messages and questions, owned by the given window when there is one.
    /// </summary>
    public static class MessageBoxHelper
    {
        public static void ShowInformation(string message, IWin32Window window = null)
        {
            // With no owner given, WinForms owns the box by the thread's active window, if any.
            if (window == null)
            {
                MessageBox.Show(message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(window, message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public static bool ShowQuestion(string message, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, IWin32Window window = null)
        {
            return StartDownLoadClass.ShowQuestion(message, defaultButton, window);
        }
    }
}
