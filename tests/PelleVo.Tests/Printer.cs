using Xunit;

namespace PelleVo.Tests;

/// <summary>What reached the printer stand-in: the CUPS PDF queue (set up by .ci/run) writes each job as a PDF.</summary>
public static class Printer
{
    public const string Output = "/var/spool/cups-pdf/out";

    public static List<string> Files() => Directory.Exists(Output) ? Directory.GetFiles(Output).ToList() : new List<string>();

    /// <summary>
    /// The text of a PDF printed after <paramref name="before"/> that holds
    /// <paramref name="expected"/>; other tests' jobs may land in the same folder meanwhile.
    /// </summary>
    public static string Printed(List<string> before, string expected, out string pdf)
    {
        for (var end = Environment.TickCount + 180000; Environment.TickCount < end; Thread.Sleep(300))
        {
            foreach (var file in Files().Except(before))
            {
                var text = Run("pdftotext", $"\"{file}\" -");
                if (text.Contains(expected))
                {
                    pdf = file;
                    return text;
                }
            }
        }
        throw new Xunit.Sdk.XunitException("No printed PDF holds " + expected);
    }

    public static string Run(string file, string args)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
