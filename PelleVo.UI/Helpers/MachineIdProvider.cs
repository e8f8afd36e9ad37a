using System.Security.Cryptography;
using System.Text;

namespace PelleVo.UI.Helpers;

/// <summary>
/// This computer's id for the portal headers and the licence settings: a hash of the machine name
/// and the system's machine id, the same on every run.
/// </summary>
public static class MachineIdProvider
{
    public static string GetMachineId()
    {
        var systemId = "";
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path))
            {
                systemId = File.ReadAllText(path).Trim();
                break;
            }
        }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + systemId));
        return string.Concat(hash.Take(16).Select(b => b.ToString("X2")));
    }
}
