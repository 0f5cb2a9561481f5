/*
 * Shows an error text in a modal message box with only an OK button.
 */
using System.Windows.Forms;

internal static class UserMessages
{
    public static void ShowMessageBoxError(string message, string caption)
    {
        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
