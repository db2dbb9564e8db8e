/*
 * The setup program's jobs that run as transactions in the installation store: a first install
 * from the update feed, removal, and the update worker. Each job writes its transaction before it
 * changes anything, commits only after the registration is written, and calls store.Recover on
 * failure and again after the commit to clean up. The update worker in the install folder hands
 * the update over to the maintenance copy, because the install folder is moved while it runs.
 */
using System.Diagnostics;

namespace Lorrevio.Installer;

internal static class WindowsSetup
{
    internal const string ClientName = "Lorrevio.exe", UpdateArgument = "--update", ReadyArgument = "--update-ready";
    private static readonly TimeSpan ReadyTime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Every start but the worker's hand-off: the lock lasts while the returned stream stays open.
    /// </summary>
    internal static FileStream Open(InstallationStore store, Action<string> log)
    {
        var session = store.Lock();
        try
        {
            store.Recover(log);
            store.PruneMaintenance(store.Current());
            return session;
        }
        catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// The target must already have passed ValidateTarget(target, null); an empty folder there is
    /// removed so the stage can be moved into its place.
    /// </summary>
    internal static async Task InstallAsync(InstallationStore store, string target, bool desktopShortcut,
        IProgress<WindowsUpdateProgress> progress, Action<string> log, CancellationToken token)
    {
        var feed = new WindowsUpdateFeed();
        var release = await feed.GetReleaseAsync(token);
        release.Validate();
        var id = Guid.NewGuid();
        var next = new Installation(Path.Combine(target, ClientName), target, release.Version, id, desktopShortcut);
        var transaction = new Transaction(id, target, null, next, false);
        store.WriteTransaction(transaction);
        try
        {
            InstallationStore.NoReparsePoints(transaction.Stage);
            Directory.CreateDirectory(transaction.Stage);
            var downloaded = 0L;
            var completed = 0;
            foreach (var file in release.Files)
            {
                var path = Path.Combine(transaction.Stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await feed.DownloadAsync(file, path, token);
                if (!await WindowsUpdateFeed.MatchesAsync(path, file, token))
                {
                    throw new InvalidDataException("A downloaded file failed its SHA-256 check.");
                }
                downloaded += file.DownloadBytes;
                progress.Report(new(++completed, release.Files.Length, downloaded));
            }
            InstallationStore.Write(Path.Combine(transaction.Stage, InstallationStore.Marker), next);
            File.Copy(Environment.ProcessPath!, store.Maintenance(id));
            if (Directory.Exists(target))
            {
                Directory.Delete(target);
            }
            Directory.Move(transaction.Stage, target);
            store.ApplyRegistration(next, null);
            store.WriteTransaction(transaction with { Committed = true });
        }
        catch { store.Recover(_ => { }); throw; }
        try { store.Recover(log); } catch (Exception ex) { log("Cleanup deferred: " + ex.Message); }
    }

    internal static void Remove(InstallationStore store, Installation current, Action<string> log)
    {
        var transaction = new Transaction(Guid.NewGuid(), current.Directory, current, null, false);
        store.WriteTransaction(transaction);
        try
        {
            InstallationStore.NoReparsePoints(transaction.Backup);
            Directory.Move(current.Directory, transaction.Backup);
            store.ApplyRegistration(null, current);
            store.WriteTransaction(transaction with { Committed = true });
        }
        catch { store.Recover(_ => { }); throw; }
        try { store.Recover(log); } catch (Exception ex) { log("Cleanup deferred: " + ex.Message); }
    }

    /// <summary>
    /// The worker, started by the client as "Lorrevio.UpdateWorker.exe &lt;client exe&gt;", starts
    /// the current maintenance copy with "--update &lt;client exe&gt;" and exits at once, so that
    /// nothing runs from the install folder while it is swapped.
    /// </summary>
    internal static int HandOff(InstallationStore store, string[] args)
    {
        if (store.Current() is not { } current || args is not [var client])
        {
            return 1;
        }
        var start = new ProcessStartInfo(store.Maintenance(current.Generation)) { UseShellExecute = false };
        start.ArgumentList.Add(UpdateArgument);
        start.ArgumentList.Add(client);
        using var _ = Process.Start(start);
        return 0;
    }

    /// <summary>
    /// Runs the update under the held lock and writes update-result.json into the client's user
    /// data folder; the return value is the process exit code, 0 for success.
    /// </summary>
    internal static async Task<int> UpdateAsync(InstallationStore store, string client, Action<string> log)
    {
        var version = "";
        var success = false;
        try
        {
            using var session = Open(store, log);
            var current = WindowsUpdateInstall.FindInstallation(store, client)
                ?? throw new InstallerException("Lorrevio is not installed from this folder.");
            var feed = new WindowsUpdateFeed();
            var release = await feed.GetReleaseAsync(CancellationToken.None);
            version = release.Version;
            var transaction = await WindowsUpdateInstall.PrepareAsync(store, current, release, feed,
                new Progress<WindowsUpdateProgress>(), CancellationToken.None);
            await WindowsUpdateInstall.ApplyAsync(store, transaction,
                next => StartAndCheckAsync(next, Path.Combine(store.Work(transaction.Id), WindowsUpdateInstall.ReadyName)),
                log, CancellationToken.None);
            success = true;
        }
        catch (Exception error)
        {
            log(error.Message);
        }
        Directory.CreateDirectory(InstallationStore.UserData);
        InstallationStore.Write(Path.Combine(InstallationStore.UserData, WindowsUpdateInstall.ResultName),
            new WindowsUpdateResult(version, success));
        return success ? 0 : 1;
    }

    /// <summary>
    /// Starts the new client with "--update-ready &lt;file&gt;" and waits for it to write that
    /// file; a client that exits first or misses the time limit fails the check and is stopped, so
    /// that the rollback can move its folder.
    /// </summary>
    private static async Task<bool> StartAndCheckAsync(Installation next, string ready)
    {
        var start = new ProcessStartInfo(next.Executable) { WorkingDirectory = next.Directory, UseShellExecute = false };
        start.ArgumentList.Add(ReadyArgument);
        start.ArgumentList.Add(ready);
        using var client = Process.Start(start)!;
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < ReadyTime && !client.HasExited; await Task.Delay(250))
        {
            if (File.Exists(ready))
            {
                return true;
            }
        }
        if (File.Exists(ready))
        {
            return true;
        }
        client.Kill(entireProcessTree: true);
        await client.WaitForExitAsync();
        return false;
    }
}
