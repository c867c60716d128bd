/*
 * Starts one GameWindow on the Windows Forms message loop.
 */
namespace GunV1;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new GameWindow());
    }
}
