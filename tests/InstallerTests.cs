using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Lorrevio.Installer.Tests;

public sealed class InstallerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("veltevan-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static WindowsReleaseFile File(string path, string sha = "", long bytes = 1) =>
        new(path, sha.Length > 0 ? sha : new string('a', 64), bytes, bytes);

    [Fact]
    public void ValidateRejectsWhatAnUpdateMustNeverActOn()
    {
        new WindowsRelease("1.2.0", [File("Lorrevio.exe"), File("lib/a.dll")]).Validate();
        foreach (var bad in new WindowsRelease[]
        {
            new("1.x", [File("a")]),
            new("1.2", []),
            new("1.2", [File("lib/a.dll"), File("LIB\\A.dll")]),
            new("1.2", [File("/etc/a")]),
            new("1.2", [File("C:\\a")]),
            new("1.2", [File("lib/../../a")]),
            new("1.2", [File("a", "zz" + new string('a', 62))]),
            new("1.2", [File("a", new string('a', 63))]),
            new("1.2", [File("a", bytes: -1)])
        })
        {
            Assert.Throws<InvalidDataException>(bad.Validate);
        }
    }

    [Fact]
    public void VersionsCompareByNumberNotText()
    {
        Assert.True(new WindowsRelease("1.10.0", []).Number > WindowsRelease.ParseVersion("1.9.3"));
        Assert.False(new WindowsRelease("1.9.3", []).Number > WindowsRelease.ParseVersion("1.9.3"));
    }

    [Fact]
    public async Task FeedDownloadsEveryFileAndTheHashCatchesAChangedOne()
    {
        var client = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        Directory.CreateDirectory(Path.Combine(client, "lib"));
        await System.IO.File.WriteAllTextAsync(Path.Combine(client, "Lorrevio.exe"), new string('x', 5000));
        await System.IO.File.WriteAllTextAsync(Path.Combine(client, "lib", "a b.dll"), "library");
        var feedFolder = Path.Combine(_root, "feed");
        Run("python3", Path.Combine(Repository(), "stubs", "make-feed.py"), "2.0.1", client, feedFolder);
        // The client file changes after the feed was built, so its download no longer matches.
        await System.IO.File.WriteAllTextAsync(Path.Combine(client, "lib", "a b.dll"), "LIBRARY");
        Run("python3", "-c", "import gzip,sys; open(sys.argv[1],'wb').write(gzip.compress(open(sys.argv[2],'rb').read()))",
            Path.Combine(feedFolder, "lib", "a b.dll.gz"), Path.Combine(client, "lib", "a b.dll"));

        var port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", feedFolder },
            RedirectStandardError = true, RedirectStandardOutput = true
        })!;
        try
        {
            var feed = new WindowsUpdateFeed($"http://127.0.0.1:{port}");
            WindowsRelease release = null!;
            for (var attempt = 0; release is null; attempt++)
            {
                try { release = await feed.GetReleaseAsync(default); }
                catch (HttpRequestException) when (attempt < 50) { await Task.Delay(100); }
            }
            release.Validate();
            Assert.Equal("2.0.1", release.Version);
            var exe = release.Files.Single(file => file.Path == "Lorrevio.exe");
            var library = release.Files.Single(file => file.Path == "lib/a b.dll");
            Assert.True(exe.DownloadBytes < exe.Bytes);
            var stage = Directory.CreateDirectory(Path.Combine(_root, "stage")).FullName;
            Assert.False(await WindowsUpdateFeed.MatchesAsync(Path.Combine(stage, "Lorrevio.exe"), exe, default));
            await feed.DownloadAsync(exe, Path.Combine(stage, "Lorrevio.exe"), default);
            await feed.DownloadAsync(library, Path.Combine(stage, "a.dll"), default);
            Assert.True(await WindowsUpdateFeed.MatchesAsync(Path.Combine(stage, "Lorrevio.exe"), exe, default));
            Assert.False(await WindowsUpdateFeed.MatchesAsync(Path.Combine(stage, "a.dll"), library, default));
            Assert.False(await WindowsUpdateFeed.MatchesAsync(Path.Combine(stage, "Lorrevio.exe"), exe with { Bytes = 4999 }, default));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void StateAndTransactionSurviveAWriteAndRead()
    {
        var store = new InstallationStore(_root);
        var installation = new Installation(@"D:\Apps\Lorrevio\Lorrevio.exe", @"D:\Apps\Lorrevio", "1.2.0", Guid.NewGuid(), true);
        var transaction = new Transaction(Guid.NewGuid(), installation.Directory, installation,
            installation with { Version = "1.3.0", Generation = Guid.NewGuid() }, false);
        InstallationStore.Write(Path.Combine(_root, "installed.json"), installation);
        store.WriteTransaction(transaction);
        Assert.Equal(installation, store.Current());
        Assert.Equal(transaction, store.ReadTransaction());
    }

    [Fact]
    public void RecoverOfACommittedUpdateCleansUpAndKeepsTheTarget()
    {
        var (store, transaction) = Started(committed: true);
        Recover(store);
        Assert.True(Directory.Exists(transaction.Target));
        Assert.False(Directory.Exists(transaction.Stage));
        Assert.False(Directory.Exists(transaction.Backup));
        Assert.False(Directory.Exists(store.Work(transaction.Id)));
        Assert.False(System.IO.File.Exists(store.Maintenance(transaction.Previous!.Generation)));
        Assert.True(System.IO.File.Exists(store.Maintenance(transaction.Next!.Generation)));
        Assert.Null(store.ReadTransaction());
    }

    [Fact]
    public void RecoverOfAnInterruptedFirstInstallRemovesOnlyItsOwnTarget()
    {
        var (store, transaction) = Started(committed: false, previous: false);
        // The registry step that follows needs Windows; the transaction stays for another Recover.
        Assert.ThrowsAny<Exception>(() => Recover(store));
        Assert.False(Directory.Exists(transaction.Target));
        Assert.Equal(transaction, store.ReadTransaction());

        // A target whose marker belongs to another generation is not the interrupted install's.
        (store, transaction) = Started(committed: false, previous: false);
        InstallationStore.Write(Path.Combine(transaction.Target, InstallationStore.Marker), transaction.Next! with { Generation = Guid.NewGuid() });
        Assert.ThrowsAny<Exception>(() => Recover(store));
        Assert.True(Directory.Exists(transaction.Target));
    }

    [Fact]
    public void PruneKeepsOnlyTheKeptGenerationsCopy()
    {
        var store = new InstallationStore(_root);
        var (kept, stale) = (Guid.NewGuid(), Guid.NewGuid());
        foreach (var path in new[] { store.Maintenance(kept), store.Maintenance(stale), Path.Combine(_root, "VelteVan-old.exe") })
        {
            System.IO.File.WriteAllText(path, "");
        }
        store.PruneMaintenance(new Installation("x", "y", "1.0", kept, false));
        Assert.Equal(new[] { store.Maintenance(kept), Path.Combine(_root, "VelteVan-old.exe") }.Order(),
            Directory.GetFiles(_root).Order());
    }

    [Fact]
    public void ASecondInstanceGetsTheUserMessage()
    {
        var store = new InstallationStore(_root);
        var first = store.Lock();
        var error = Record.Exception(() => store.Lock());
        // Windows (and Wine) report a sharing violation, which Lock turns into the user message;
        // Linux reports EAGAIN, which passes through as an IOException.
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal("Установщик Lorrevio уже открыт. Продолжите в первом окне.", Assert.IsType<InstallerException>(error).Message);
        }
        else
        {
            Assert.IsType<IOException>(error);
        }
        first.Dispose();
        store.Lock().Dispose();
    }

    [Fact]
    public void ValidateTargetRejectsAPathThatIsNotOnAWindowsDrive()
    {
        var store = new InstallationStore(_root);
        foreach (var path in new[] { "/opt/lorrevio", @"C:Apps\Lorrevio", @"\\server\share\Lorrevio", @"D:\Apps\Lor:revio", @"D:\Apps\Lor?" })
        {
            Assert.Equal("Укажите полную папку на локальном диске Windows.",
                Assert.Throws<InstallerException>(() => store.ValidateTarget(path, null)).Message);
        }
    }

    private (InstallationStore, Transaction) Started(bool committed, bool previous = true)
    {
        var store = new InstallationStore(Path.Combine(_root, "store-" + Guid.NewGuid().ToString("N")));
        var target = Path.Combine(_root, "target-" + Guid.NewGuid().ToString("N"));
        var old = new Installation(Path.Combine(target, "Lorrevio.exe"), target, "1.0", Guid.NewGuid(), true);
        var id = Guid.NewGuid();
        var transaction = new Transaction(id, target, previous ? old : null, old with { Generation = id }, committed);
        Directory.CreateDirectory(store.Root);
        foreach (var folder in new[] { target, transaction.Stage, store.Work(id) })
        {
            Directory.CreateDirectory(folder);
        }
        if (previous)
        {
            Directory.CreateDirectory(transaction.Backup);
            System.IO.File.WriteAllText(store.Maintenance(old.Generation), "");
        }
        System.IO.File.WriteAllText(store.Maintenance(id), "");
        InstallationStore.Write(Path.Combine(target, InstallationStore.Marker), transaction.Next);
        store.WriteTransaction(transaction);
        return (store, transaction);
    }

    private static void Recover(InstallationStore store) => store.Recover(_ => { });

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments))!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string Repository([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
        Path.GetDirectoryName(Path.GetDirectoryName(file))!;
}
