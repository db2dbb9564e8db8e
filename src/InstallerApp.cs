/*
 * The setup program's entry point.
 */
using System.Windows;

namespace Lorrevio.Installer;

public sealed class App : Application
{
    [STAThread]
    public static void Main() => new App().Run();
}
