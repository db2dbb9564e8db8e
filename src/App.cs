/*
 * Keeps per-user installation state as JSON files under Root, and holds an exclusive lock file for
 * the duration of an installer session. It validates install folders and records each operation as
 * a transaction, so that Recover can finish a committed operation or roll back an interrupted one.
 * It writes or removes the uninstall registry key, the Start menu and desktop shortcuts and the
 * lorrevio link protocol. Maintenance copies of the setup program are named by installation
 * generation, and PruneMaintenance deletes every copy except the one to keep. The constructor
 * arguments can redirect the root folder, the registry key and the shortcut folder.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Lorrevio.Installer;

/// <summary>
/// A non-null testRegistry replaces the uninstall key and turns off protocol writes; testShortcuts
/// puts both links in one folder, naming the desktop link "desktop.lnk" so the two links don't
/// share a file name.
/// </summary>
internal sealed class InstallationStore(string? root = null, string? testRegistry = null, string? testShortcuts = null)
{
    internal static readonly string Local =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    internal static readonly string DefaultTarget = Path.Combine(Local, "Programs", "Lorrevio");
    internal static readonly string UserData = Path.Combine(Local, "SL-CHAT");
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string ProtocolRoot = @"Software\Classes\lorrevio";
    /// <summary>
    /// The Generation stored in this file inside an install folder tells ValidateTarget and Recover
    /// whether the folder's contents belong to a given installation.
    /// </summary>
    internal const string Marker = ".lorrevio-installation.json";

    internal string Root { get; } = root ?? Path.Combine(Local, "Lorrevio", "Installer");
    private readonly string _uninstallKey =
        testRegistry ?? UninstallRoot + "LorrevioMessenger";
    private readonly string _startLink = Path.Combine(testShortcuts
        ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lorrevio Messenger.lnk");
    private readonly string _desktopLink = Path.Combine(testShortcuts
        ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        testShortcuts is null ? "Lorrevio Messenger.lnk" : "desktop.lnk");
    private readonly bool _writeProtocol = testRegistry is null;
    internal bool ManagesProtocol => _writeProtocol;

    private string StateFile => Path.Combine(Root, "installed.json");
    private string TransactionFile => Path.Combine(Root, "transaction.json");

    /// <summary>
    /// The generation is formatted as 32 hex digits without hyphens, and PruneMaintenance parses
    /// the name back in that same "N" format.
    /// </summary>
    internal string Maintenance(Guid generation) =>
        Path.Combine(Root, $"VelteVan-{generation:N}.exe");

    internal string Work(Guid id) => Path.Combine(Root, $"work-{id:N}");

    /// <summary>
    /// The lock lasts only while the caller keeps the returned stream open, because it is opened
    /// with FileShare.None; reparse points are checked first so the folder and lock file are not
    /// created through a link.
    /// </summary>
    internal FileStream Lock()
    {
        NoReparsePoints(Root);
        Directory.CreateDirectory(Root);
        var file = Path.Combine(Root, "installer.lock");
        NoReparsePoints(file);
        try
        {
            // A sharing or lock failure, such as from a second installer instance, becomes a user
            // message; any other IOException propagates unchanged.
            return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
        {
            throw new InstallerException("Установщик Lorrevio уже открыт. Продолжите в первом окне.");
        }
    }

    /// <summary>
    /// Returns null when no state file exists, for example before the first install or after
    /// removal.
    /// </summary>
    internal Installation? Current() => Read<Installation>(StateFile);

    /// <summary>
    /// Returns the normalized path or throws InstallerException with a user message; a non-null
    /// existing means maintenance, where only the current installation's folder is accepted.
    /// </summary>
    internal string ValidateTarget(string path, Installation? existing)
    {
        path = path.Trim();
        // Only drive-letter absolute paths such as "D:\Apps\Lorrevio" pass this check; "C:foo",
        // UNC paths, a colon after the drive prefix and quote or wildcard characters are rejected.
        if (path.Length < 4 || path[1] != ':' || !char.IsAsciiLetter(path[0])
            || !Path.IsPathFullyQualified(path) || path[2] != '\\'
            || path[2..].Contains(':') || path.IndexOfAny(['"', '*', '?', '<', '>', '|']) >= 0)
        {
            throw new InstallerException("Укажите полную папку на локальном диске Windows.");
        }
        // GetFullPath collapses "." and ".." segments, and the trailing separator is removed, so
        // "D:\Apps\..\Q\" becomes "D:\Q".
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Skip(1) leaves out the "D:" segment, so only folder names are checked for a trailing dot
        // or space.
        if (path.Length > 172
            || path.Split('\\').Skip(1).Any(part => part.EndsWith('.') || part.EndsWith(' ')))
        {
            throw new InstallerException(
                "Выберите более короткий путь без точек и пробелов в конце имён папок.");
        }
        var drive = new DriveInfo(Path.GetPathRoot(path)!);
        // The drive must be fixed and ready, and the path must not be the drive root itself.
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed || SamePath(path, drive.RootDirectory.FullName))
        {
            throw new InstallerException("Выберите отдельную папку на локальном диске.");
        }
        // Overlap is rejected in both directions, so a target inside Windows and a target that
        // contains the installer's own Root both fail; empty entries, where a special folder does
        // not resolve, are skipped.
        foreach (var protected_ in new[]
        {
            Root, UserData, Path.Combine(Local, "Packages"),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
        })
        {
            if (protected_.Length > 0 && (Contains(path, protected_) || Contains(protected_, path)))
            {
                throw new InstallerException(
                    "Эта папка используется Windows или хранит пользовательские данные. Выберите отдельную папку установки.");
            }
        }
        NoReparsePoints(path);
        if (existing is not null && !SamePath(path, existing.Directory))
        {
            throw new InstallerException("Для обслуживания используется папка текущей установки.");
        }
        if (File.Exists(path))
        {
            throw new InstallerException("По этому пути уже находится файл.");
        }
        // A non-empty folder is allowed only when its marker carries the existing generation,
        // meaning a reinstall in place; a fresh install needs a missing or empty folder.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
        {
            if (existing is null || Read<Installation>(Path.Combine(path, Marker))?.Generation != existing.Generation)
            {
                throw new InstallerException(
                    "В папке уже есть файлы. Выберите пустую папку для установки.");
            }
        }
        return path;
    }

    internal void WriteTransaction(Transaction transaction) => Write(TransactionFile, transaction);

    internal Transaction? ReadTransaction() => Read<Transaction>(TransactionFile);

    /// <summary>
    /// When the transaction is committed, only the backup and the previous generation's maintenance
    /// copy are cleaned up. When it is not committed, the partial target is removed only if its
    /// marker holds the Next generation, and the backup is moved back. Registration is then
    /// restored to Previous, and Next's maintenance copy is deleted. The transaction file is
    /// deleted last, so a crash partway through leaves it in place for another Recover.
    /// </summary>
    internal void Recover(Action<string> log)
    {
        var transaction = Read<Transaction>(TransactionFile);
        if (transaction is null)
        {
            return;
        }
        var target = transaction.Target;
        NoReparsePoints(target);
        if (transaction.Committed)
        {
            CleanTree(transaction.Backup);
            DeleteMaintenance(transaction.Previous?.Generation);
        }
        else
        {
            log("Восстановление после прерванной операции.");
            if (transaction.Next is { } next
                && Read<Installation>(Path.Combine(target, Marker))?.Generation == next.Generation)
            {
                CleanTree(target);
            }
            if (Directory.Exists(transaction.Backup))
            {
                NoReparsePoints(transaction.Backup);
                if (Directory.Exists(target))
                {
                    // Throwing here avoids merging the backup into whatever occupies the target;
                    // the transaction file stays for a later attempt.
                    throw new IOException("Целевая папка занята. Не удалось вернуть предыдущую версию.");
                }
                Directory.Move(transaction.Backup, target);
            }
            // With a null Previous, as after an interrupted first install, this removes the
            // registry entries, shortcuts and protocol that point at Next.
            ApplyRegistration(transaction.Previous, transaction.Next);
            DeleteMaintenance(transaction.Next?.Generation);
        }
        CleanTree(transaction.Stage);
        CleanTree(Work(transaction.Id));
        File.Delete(TransactionFile);
    }

    /// <summary>
    /// A null generation does nothing; if the file cannot be deleted because it is this running
    /// executable, removal is deferred until the process exits.
    /// </summary>
    private void DeleteMaintenance(Guid? generation)
    {
        if (generation is not { } value)
        {
            return;
        }
        var file = Maintenance(value);
        NoReparsePoints(file);
        try
        {
            File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            && SamePath(file, Environment.ProcessPath))
        {
            DeleteAfterExit(file);
        }
    }

    /// <summary>
    /// The PowerShell script waits for this process, matched by both id and start-time ticks so
    /// that a reused process id is not waited on, and then removes the file. The path is passed
    /// through an environment variable, so its characters need no escaping inside the script.
    /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
    /// </summary>
    private static void DeleteAfterExit(string file)
    {
        using var owner = Process.GetCurrentProcess();
        var command = $$"""
            $owner = Get-Process -Id {{owner.Id}} -ErrorAction SilentlyContinue
            if ($owner -and $owner.StartTime.ToUniversalTime().Ticks -eq {{owner.StartTime.ToUniversalTime().Ticks}}) { $owner.WaitForExit() }
            Remove-Item -LiteralPath $env:SETUP_LEFTOVER_FILE -ErrorAction SilentlyContinue
            """;
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.Environment["SETUP_LEFTOVER_FILE"] = file;
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command))
        })
        {
            start.ArgumentList.Add(argument);
        }
        // Only the handle is disposed; the started script keeps running on its own.
        using var _ = Process.Start(start);
    }

    /// <summary>
    /// Files whose suffix does not parse as an "N"-format Guid are left in place; a null keep
    /// deletes every parseable copy.
    /// </summary>
    internal void PruneMaintenance(Installation? keep)
    {
        foreach (var file in Directory.EnumerateFiles(Root, "VelteVan-*.exe"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (Guid.TryParseExact(name["VelteVan-".Length..], "N", out var generation)
                && generation != keep?.Generation)
            {
                DeleteMaintenance(generation);
            }
        }
    }

    /// <summary>
    /// With both arguments null, nothing changes. With only replaced set, the key, the protocol
    /// command and the state file are removed, along with shortcuts that still point at the
    /// replaced executable. Otherwise the key, shortcuts and protocol are written, and the state
    /// file is written last.
    /// </summary>
    internal void ApplyRegistration(Installation? desired, Installation? replaced)
    {
        if (desired is null)
        {
            if (replaced is null)
            {
                return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(_uninstallKey, throwOnMissingSubKey: false);
            UpdateShortcut(_startLink, null, replaced.Executable);
            UpdateShortcut(_desktopLink, null, replaced.Executable);
            if (_writeProtocol)
            {
                UpdateProtocol(null, replaced.Executable);
            }
            File.Delete(StateFile);
            return;
        }
        using (var key = Registry.CurrentUser.CreateSubKey(_uninstallKey)!)
        {
            // The quoted path is shared by both entries, so UninstallString reads like
            // "\"...\VelteVan-<32 hex>.exe\" --remove".
            var maintenance = '"' + Maintenance(desired.Generation) + '"';
            key.SetValue("DisplayName", "Lorrevio Messenger");
            key.SetValue("DisplayVersion", desired.Version);
            key.SetValue("Publisher", "Lorrevio");
            key.SetValue("DisplayIcon", '"' + desired.Executable + "\",0");
            key.SetValue("InstallLocation", desired.Directory);
            key.SetValue("UninstallString", maintenance + " --remove");
            key.SetValue("ModifyPath", maintenance);
            key.SetValue("NoModify", 0, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        UpdateShortcut(_startLink, desired.Executable, replaced?.Executable);
        // When DesktopShortcut is false, the target is null and an existing link is removed. That
        // happens only if the link points at the replaced executable, or at the desired one when
        // there is no replaced installation.
        UpdateShortcut(_desktopLink, desired.DesktopShortcut
            ? desired.Executable : null, replaced?.Executable ?? desired.Executable);
        if (_writeProtocol)
        {
            UpdateProtocol(desired.Executable, replaced?.Executable);
        }
        Write(StateFile, desired);
    }

    /// <summary>
    /// A link that exists but points at neither previousTarget nor target is left untouched. A null
    /// target with no existing file returns before any COM object is created.
    /// </summary>
    private static void UpdateShortcut(string path, string? target, string? previousTarget)
    {
        if (target is null && !File.Exists(path))
        {
            return;
        }
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InstallerException("Windows не смогла создать ярлык.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            try
            {
                // For a path with no existing file, the new link object's TargetPath is not
                // checked, because File.Exists(path) is false.
                var existing = (string)link.TargetPath;
                if (File.Exists(path) && !SamePath(existing, previousTarget) && !SamePath(existing, target))
                {
                    return;
                }
                if (target is not null)
                {
                    link.TargetPath = target;
                    link.WorkingDirectory = Path.GetDirectoryName(target);
                    link.IconLocation = target + ",0";
                    link.Description = "Lorrevio Messenger";
                    link.Save();
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            }
            // The file is deleted only after the link object has been released.
            if (target is null)
            {
                File.Delete(path);
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The command is written only when none exists or when it equals the one previousTarget would
    /// have produced, for example "\"C:\...\Lorrevio.exe\" \"----ms-protocol:%1\"". On removal,
    /// only that command subkey is deleted, and only when it matches.
    /// </summary>
    private static void UpdateProtocol(string? target, string? previousTarget)
    {
        static string Command(string executable) => $"\"{executable}\" \"----ms-protocol:%1\"";
        using var existing = Registry.CurrentUser.OpenSubKey($@"{ProtocolRoot}\shell\open\command");
        var current = existing?.GetValue(null) as string;
        var ownedPrevious = previousTarget is not null
            && string.Equals(current, Command(previousTarget), StringComparison.OrdinalIgnoreCase);
        if (target is null)
        {
            if (ownedPrevious)
            {
                Registry.CurrentUser.DeleteSubKey($@"{ProtocolRoot}\shell\open\command", false);
            }
        }
        else if (string.IsNullOrEmpty(current) || ownedPrevious)
        {
            using (var protocol = Registry.CurrentUser.CreateSubKey(ProtocolRoot)!)
            {
                protocol.SetValue("URL Protocol", "");
                protocol.SetValue("", "URL:Lorrevio Messenger");
                using var command = Registry.CurrentUser.CreateSubKey(
                    $@"{ProtocolRoot}\shell\open\command")!;
                command.SetValue("", Command(target));
            }
        }
        // The shell notification is sent on every call, even when nothing was written.
        SHChangeNotify(0x08000000, 0, 0, 0);
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint type, uint flags, nint first, nint second);

    /// <summary>
    /// Comparison ignores case and one trailing separator but does no other normalization; null or
    /// empty input is never equal, so SamePath("", "") is false.
    /// </summary>
    internal static bool SamePath(string? first, string? second) =>
        !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second)
        && string.Equals(Path.TrimEndingDirectorySeparator(first),
            Path.TrimEndingDirectorySeparator(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending a separator keeps "D:\App" from counting as containing "D:\Apps".
    /// </summary>
    private static bool Contains(string root, string path) =>
        SamePath(root, path) || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the path up through each parent until GetDirectoryName returns null past the
    /// drive root; missing components are skipped, so paths not yet created can be checked.
    /// </summary>
    internal static void NoReparsePoints(string path)
    {
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InstallerException(
                    "Выберите папку без символических ссылок и точек подключения.");
            }
        }
    }

    /// <summary>
    /// A missing folder is a no-op after the reparse check.
    /// </summary>
    private static void CleanTree(string path)
    {
        NoReparsePoints(path);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// A missing file gives null, JSON "null" gives InvalidDataException, and malformed JSON throws
    /// from the serializer.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }
        NoReparsePoints(path);
        using var stream = File.OpenRead(path);
        return System.Text.Json.JsonSerializer.Deserialize<T>(stream)
            ?? throw new InvalidDataException("Данные установки повреждены.");
    }

    /// <summary>
    /// Data goes to a uniquely named sibling, is flushed to disk and then moved over the target, so
    /// a reader sees either the old or the new complete file. After a successful move, the finally
    /// block's delete finds no file and does nothing.
    /// </summary>
    internal static void Write<T>(string path, T data)
    {
        var writing = path + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(writing, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, data);
                stream.Flush(flushToDisk: true);
            }
            File.Move(writing, path, overwrite: true);
        }
        finally
        {
            File.Delete(writing);
        }
    }
}

/// <summary>
/// Carries the messages that are shown to the user.
/// </summary>
internal sealed class InstallerException(string message) : Exception(message);
