/*
 * Runs the launcher's main form on a single-threaded apartment and turns any exception escaping
 * startup or the message loop into an error dialog.
 */
namespace RalroLio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show($"RalroLio n'a pas pu demarrer :\n{ex.Message}", "RalroLio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
