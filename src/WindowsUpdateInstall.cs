/*
 * Prepares and applies an in-place client update as a transaction saved in the installation store.
 * PrepareAsync checks that the release is newer than the registered installation and that both
 * drives have room, then records a transaction. It fills a staging folder by copying files whose
 * hash already matches and downloading the rest, then saves the release and a copy of the
 * maintenance file under the transaction id. ApplyAsync takes that transaction, re-verifies the
 * stage, swaps folders, updates the registration and commits only after the caller's start check
 * passes. A failure in either step calls store.Recover and rethrows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Lorrevio.Installer; internal sealed record WindowsUpdateProgress(int CompletedFiles, int TotalFiles, long DownloadedBytes); internal sealed record WindowsUpdateResult(string Version, bool Success);
internal static class WindowsUpdateInstall {
    internal const string WorkerName = "Lorrevio.UpdateWorker.exe", ReleaseName = "release.json", ReadyName = "client-ready", ResultName = "update-result.json";
    /// <summary>
    /// Returns the current installation only when it matches the given executable and its folder
    /// holds the worker executable; otherwise null.
    /// </summary>
    internal static Installation? FindInstallation(InstallationStore store, string executable) {
        var current = store.Current();
        return current is null || !InstallationStore.SamePath(current.Executable, executable) || !File.Exists(Path.Combine(current.Directory, WorkerName)) ? null : current;
    }
    internal static async Task<Transaction> PrepareAsync(InstallationStore store, Installation current, WindowsRelease release,
        WindowsUpdateFeed feed, IProgress<WindowsUpdateProgress> progress, CancellationToken token) {
        release.Validate();
        var directory = store.ValidateTarget(current.Directory, current);
        // Record inequality catches a registration changed by someone else since the caller read
        // it; an equal version number is rejected too.
        if (store.Current() != current || release.Number <= WindowsRelease.ParseVersion(current.Version))
            throw new InstallerException("The selected release is no longer an update for this installation.");
        var target = new DriveInfo(Path.GetPathRoot(directory)!);
        var maintenance = store.Maintenance(current.Generation);
        InstallationStore.NoReparsePoints(maintenance);
        var maintenanceBytes = new FileInfo(maintenance).Length;
        var storeDrive = new DriveInfo(Path.GetPathRoot(store.Root)!);
        var releaseBytes = release.Files.Sum(file => file.Bytes);
        var backupBytes = maintenanceBytes + new FileInfo(Path.Combine(directory, WorkerName)).Length + 32L * 1024 * 1024;
        // Example: a 200 MB release, 1 MB maintenance file and 2 MB worker give backupBytes of 35
        // MB. With the store on the install drive, that drive needs 267 MB free and the store's
        // drive needs 35 MB. On separate drives, the install drive needs 232 MB.
        if (target.AvailableFreeSpace < releaseBytes + 32L * 1024 * 1024 + (target.Name == storeDrive.Name ? backupBytes : 0) || storeDrive.AvailableFreeSpace < backupBytes)
            throw new InstallerException("Недостаточно места для обновления и резервной копии.");
        var id = Guid.NewGuid();
        // The new generation equals the transaction id, which ApplyAsync checks before swapping.
        var next = current with { Version = release.Version, Generation = id };
        var transaction = new Transaction(id, directory, current, next, false);
        // The transaction is persisted before anything is staged, so Recover can find and remove a
        // partly built stage.
        store.WriteTransaction(transaction);
        try {
            InstallationStore.NoReparsePoints(transaction.Stage);
            Directory.CreateDirectory(transaction.Stage);
            var downloaded = 0L;
            var completed = 0;
            foreach (var file in release.Files) {
                token.ThrowIfCancellationRequested();
                var existing = Path.Combine(directory, file.Path);
                var path = Path.Combine(transaction.Stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Unchanged files are copied, not moved, so the live folder stays complete until
                // ApplyAsync.
                if (await WindowsUpdateFeed.MatchesAsync(existing, file, token))
                    await CopyAsync(existing, path, token);
                else {
                    // Progress counts only the transfer size of downloaded files; reused files add
                    // nothing to it.
                    await feed.DownloadAsync(file, path, token); downloaded += file.DownloadBytes;
                    if (!await WindowsUpdateFeed.MatchesAsync(path, file, token)) throw new InvalidDataException("A downloaded Windows update file failed its SHA-256 check.");
                }
                progress?.Report(new(++completed, release.Files.Length, downloaded));
            }
            var work = store.Work(id);
            InstallationStore.NoReparsePoints(work);
            Directory.CreateDirectory(work);
            InstallationStore.Write(Path.Combine(work, ReleaseName), release);
            // The stage carries the new installation record, so it sits inside the target folder
            // after the swap.
            InstallationStore.Write(Path.Combine(transaction.Stage, InstallationStore.Marker), next);
            await CopyAsync(maintenance, store.Maintenance(id), token);
            // A cancellation arriving after the last copy still aborts and goes through recovery
            // instead of returning the transaction.
            token.ThrowIfCancellationRequested(); return transaction;
        } catch { store.Recover(_ => {}); throw; }
    }
    internal static async Task ApplyAsync(InstallationStore store, Transaction transaction, Func<Installation, Task<bool>> startAndCheck,
        Action<string> log, CancellationToken token) {
        var current = transaction.Previous ?? throw new InvalidDataException("Missing previous installation.");
        var next = transaction.Next ?? throw new InvalidDataException("Missing replacement installation.");
        // Refuses an already committed transaction, or one whose registration or target folder no
        // longer matches what PrepareAsync recorded.
        if (transaction.Committed || next.Generation != transaction.Id || store.Current() != current || !InstallationStore.SamePath(transaction.Target, current.Directory) || !InstallationStore.SamePath(transaction.Target, next.Directory))
            throw new InvalidDataException("The Windows update transaction has changed.");
        try {
            store.ValidateTarget(transaction.Target, current);
            InstallationStore.NoReparsePoints(transaction.Stage);
            var releasePath = Path.Combine(store.Work(transaction.Id), ReleaseName);
            InstallationStore.NoReparsePoints(releasePath);
            {
                await using var release = File.OpenRead(releasePath);
                var value = await JsonSerializer.DeserializeAsync<WindowsRelease>(release, WindowsUpdateFeed.Json, token) ?? throw new InvalidDataException("Missing prepared release.");
                value.Validate(); if (value.Version != next.Version || value.Number <= WindowsRelease.ParseVersion(current.Version)) throw new InvalidDataException("The prepared release version does not match the transaction.");
                // Staged files are hashed again against the saved release, so anything altered
                // after preparation stops the swap before the live folder is touched.
                foreach (var file in value.Files) if (!await WindowsUpdateFeed.MatchesAsync(Path.Combine(transaction.Stage, file.Path), file, token)) throw new InvalidDataException("A prepared Windows update file no longer passes verification.");
            }
            InstallationStore.NoReparsePoints(transaction.Backup);
            token.ThrowIfCancellationRequested();
            // The live folder must move out first so the target path is free; any throw from here
            // until the commit write leaves the transaction uncommitted for Recover.
            Directory.Move(transaction.Target, transaction.Backup);
            Directory.Move(transaction.Stage, transaction.Target);
            store.ApplyRegistration(next, current);
            if (!await startAndCheck(next)) throw new InstallerException("The new Windows client did not start.");
            // The commit flag is written only after the new client has started.
            store.WriteTransaction(transaction with { Committed = true });
        } catch { store.Recover(log); throw; }
        // The update has already taken effect here, so a cleanup failure is logged rather than
        // thrown.
        try { store.Recover(log); } catch (Exception ex) { log("Cleanup deferred: " + ex.Message); }
    }
    /// <summary>
    /// CreateNew makes the copy throw if the destination already exists; both streams use 128 KiB
    /// (1 &lt;&lt; 17) buffers.
    /// </summary>
    private static async Task CopyAsync(string source, string destination, CancellationToken token) {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, useAsync: true);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 17, useAsync: true);
        await input.CopyToAsync(output, token);
    }
}
internal sealed record WindowsReleaseNote(string Version, DateTimeOffset PublishedAt, string Changelog);
/// <summary>
/// Bytes feeds the space check and Sha256 the hash match, while DownloadBytes feeds the progress
/// count.
/// </summary>
internal sealed record WindowsReleaseFile(string Path, string Sha256, long Bytes, long DownloadBytes);
