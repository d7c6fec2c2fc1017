/*
 * Runs ioreg once, on the first read of InstallationId, and pulls the 36-character IOPlatformUUID
 * out of its output. If the process can't start or can't be read, the result is null. Whatever the
 * result, null included, Lazy caches it for the life of the object.
 */
using System.Text.RegularExpressions;

namespace DallaTia.Desktop;

/// <summary>
/// The Mac's IOPlatformUUID: the same mark on every boot.
/// </summary>
public sealed partial class MacMachineIdentity : DallaTia.Licensing.IMachineIdentity
{
    public string? InstallationId => _id.Value;

    private static string? Read()
    {
        try
        {
            using var ioreg = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (ioreg is null) return null;
            var output = ioreg.StandardOutput.ReadToEnd();
            // The output has already been read to the end, so this wait only gives the process up
            // to five seconds to exit.
            ioreg.WaitForExit(5000);

            var match = PlatformUuid().Match(output);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                  or InvalidOperationException or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The capture takes exactly 36 hex digits or hyphens from between the quotes.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]{36})\"")]
    private static partial Regex PlatformUuid();

    private readonly Lazy<string?> _id = new(Read);
}
