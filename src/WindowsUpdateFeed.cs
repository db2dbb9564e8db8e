/*
 * The release that the update feed describes and the client that reads the feed. The feed is a
 * folder served over HTTP: release.json lists each file's path, SHA-256 and size, and every file
 * lies beside it gzip-compressed under its own path plus ".gz". The feed's address is read from the
 * LORREVIO_UPDATE_FEED environment variable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Lorrevio.Installer;

internal sealed record WindowsRelease(string Version, WindowsReleaseFile[] Files)
{
    [JsonIgnore]
    internal Version Number => ParseVersion(Version);

    internal static Version ParseVersion(string version) =>
        System.Version.TryParse(version, out var number)
            ? number : throw new InvalidDataException("The release version is not valid.");

    /// <summary>
    /// Paths are compared without case, as Windows does, and must stay inside the stage.
    /// </summary>
    internal void Validate()
    {
        ParseVersion(Version);
        if (Files is not { Length: > 0 })
        {
            throw new InvalidDataException("The release has no files.");
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (string.IsNullOrEmpty(file.Path) || Path.IsPathRooted(file.Path) || file.Path.Contains(':')
                || file.Path.Split('/', '\\').Any(part => part is "" or "." or "..")
                || !paths.Add(file.Path.Replace('/', '\\')))
            {
                throw new InvalidDataException($"The release file path '{file.Path}' is not valid.");
            }
            if (file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigit)
                || file.Bytes < 0 || file.DownloadBytes < 0)
            {
                throw new InvalidDataException($"The release file '{file.Path}' has a bad hash or size.");
            }
        }
    }
}

internal sealed class WindowsUpdateFeed(string? address = null)
{
    internal const string Setting = "LORREVIO_UPDATE_FEED";
    /// <summary>
    /// Web defaults read names without case, so both the feed's camelCase document and the
    /// PascalCase release.json that InstallationStore.Write saves are read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new();
    private readonly Uri _address = new((address ?? Environment.GetEnvironmentVariable(Setting)
        ?? throw new InstallerException($"Адрес обновлений не задан ({Setting}).")).TrimEnd('/') + "/");

    internal async Task<WindowsRelease> GetReleaseAsync(CancellationToken token) =>
        await Http.GetFromJsonAsync<WindowsRelease>(new Uri(_address, WindowsUpdateInstall.ReleaseName), Json, token)
        ?? throw new InvalidDataException("The update feed returned no release.");

    internal async Task DownloadAsync(WindowsReleaseFile file, string path, CancellationToken token)
    {
        var name = string.Join('/', file.Path.Split('/', '\\').Select(Uri.EscapeDataString)) + ".gz";
        using var response = await Http.GetAsync(new Uri(_address, name), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = new GZipStream(await response.Content.ReadAsStreamAsync(token), CompressionMode.Decompress);
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 17, useAsync: true);
        await input.CopyToAsync(output, token);
    }

    internal static async Task<bool> MatchesAsync(string path, WindowsReleaseFile file, CancellationToken token)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes)
        {
            return false;
        }
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token))
            .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
