/*
 * The setup program's entry point. Started as the update worker, it hands the update to the
 * maintenance copy; every other start takes the installer lock for the whole session, recovers an
 * interrupted operation and prunes stale maintenance copies. "--update <client exe>" then runs the
 * update without a window, and any other start opens the installer window, which removes the
 * installation when started with "--remove".
 */
using System.Windows;

namespace Lorrevio.Installer;

public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        var store = new InstallationStore();
        if (string.Equals(Path.GetFileName(Environment.ProcessPath), WindowsUpdateInstall.WorkerName,
            StringComparison.OrdinalIgnoreCase))
        {
            return WindowsSetup.HandOff(store, args);
        }
        if (args is [WindowsSetup.UpdateArgument, var client])
        {
            return WindowsSetup.UpdateAsync(store, client, Console.Error.WriteLine).GetAwaiter().GetResult();
        }
        var notices = new List<string>();
        FileStream session;
        try
        {
            session = WindowsSetup.Open(store, notices.Add);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Lorrevio Messenger", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        using (session)
        {
            return new App().Run(new InstallerWindow(store, args is ["--remove"], string.Join(Environment.NewLine, notices)));
        }
    }
}
