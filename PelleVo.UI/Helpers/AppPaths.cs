using System.IO;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Local client paths: read-only JS lives under the install folder; mutable config lives under LocalAppData.
/// </summary>
public static class AppPaths
{
    /// <summary>Folder containing the main executable (ApiClient JS under <c>Api\</c>).</summary>
    public static string ExecutableDirectory =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Client-local data root (e.g. gmailsetting.json), never Program Files.</summary>
    public static string LocalDataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelleVo");
}
