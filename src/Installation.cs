/*
 * The records that InstallationStore keeps as JSON: the registered installation, also written as
 * the marker inside its folder, and the transaction that Recover finishes or rolls back.
 */
namespace Lorrevio.Installer;

/// <summary>
/// Generation names the maintenance copy and the marker; a new one is made by every install and
/// update.
/// </summary>
internal sealed record Installation(string Executable, string Directory, string Version, Guid Generation,
    bool DesktopShortcut);

/// <summary>
/// Stage and Backup are siblings of Target, so Directory.Move stays on one volume, and carry the
/// id, so no two transactions share them; ValidateTarget looks only inside Target.
/// </summary>
internal sealed record Transaction(Guid Id, string Target, Installation? Previous, Installation? Next, bool Committed)
{
    internal string Stage => $"{Target}.stage-{Id:N}";
    internal string Backup => $"{Target}.backup-{Id:N}";
}
