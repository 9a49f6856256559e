/*
 * Runs the built executables as child processes and checks their exit codes and trimmed standard
 * output. The config tests pipe bytes into protect-machine, then decrypt its Base64 output with
 * machine-scoped DPAPI or expect exit code 2. The portable test runs the launcher three times
 * against one fresh temporary data folder. It expects the first run to unpack a runtime folder
 * named from the payload's hash, the second to reuse it, and a run after a deleted file to start
 * the app from a different folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class JobTests
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // Runs a built program as a user does; the output includes what the programs it starts print.
    private static (int, string) Run(string exe, string args, byte[] input = null, string dataHome = null)
    {
        // UseShellExecute must be false for stream redirection and per-process environment
        // variables to work.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Bin, exe), args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The portable test relies on this to put the runtime under its own temporary folder, in
        // SyveVex/runtime.
        if (dataHome != null) start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (Process process = Process.Start(start))
        {
            // The child may exit without reading stdin, for example on bad arguments, and writing
            // to the closed pipe then throws.
            try { process.StandardInput.BaseStream.Write(input ?? new byte[0], 0, input?.Length ?? 0); process.StandardInput.Close(); } catch (IOException) { }
            // Reading all output before WaitForExit stops a full pipe from blocking the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Trim());
        }
    }

    [Fact]
    public void ProtectMachinePrintsDataThatUnprotectsOnThisMachine()
    {
        (int code, string output) = Run("SyveVex.Config.exe", "protect-machine", Encoding.UTF8.GetBytes("secret"));
        Assert.Equal(0, code);
        Assert.Equal("secret", Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(output), null, DataProtectionScope.LocalMachine)));
    }

    [Fact]
    public void ProtectMachineRejectsWrongCallsAndInput()
    {
        Assert.Equal(2, Run("SyveVex.Config.exe", "", new byte[1]).Item1);
        Assert.Equal(2, Run("SyveVex.Config.exe", "protect", new byte[1]).Item1);
        Assert.Equal(2, Run("SyveVex.Config.exe", "protect-machine").Item1);
        // 65536 bytes is accepted, and one byte more is rejected.
        Assert.Equal(0, Run("SyveVex.Config.exe", "protect-machine", new byte[65536]).Item1);
        Assert.Equal(2, Run("SyveVex.Config.exe", "protect-machine", new byte[65537]).Item1);
    }

    [Fact]
    public void PortableUnpacksReusesAndRepairsTheRuntime()
    {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string root = Path.Combine(home, "SyveVex", "runtime");
        string hash;
        using (SHA256 sha = SHA256.Create())
        using (Stream payload = Assembly.LoadFrom(Path.Combine(Bin, "SyveVex.Portable.exe")).GetManifestResourceStream("SyveVex.Payload.zip"))
        {
            hash = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
        }
        // For example, a hash starting with 16 hex digits h gives the folder name "0.1.0-h".
        string app = Path.Combine(root, "0.1.0-" + hash.Substring(0, 16));

        Assert.Equal((0, "SyveVex.App started in " + app), Run("SyveVex.Portable.exe", "", null, home));
        Assert.Equal(hash, File.ReadAllText(Path.Combine(app, ".ready")));
        Assert.True(File.Exists(Path.Combine(app, "SyveVex.Config.exe")));

        Assert.Equal((0, "SyveVex.App started in " + app), Run("SyveVex.Portable.exe", "", null, home));
        // A single folder shows the second run reused the first unpack.
        Assert.Single(Directory.GetDirectories(root));

        File.Delete(Path.Combine(app, "host", "node.exe"));
        (int code, string output) = Run("SyveVex.Portable.exe", "", null, home);
        // The damaged folder stays in place, so the new run's folder is the only other one.
        string repaired = Directory.GetDirectories(root).Single(folder => folder != app);
        Assert.Equal((0, "SyveVex.App started in " + repaired), (code, output));
    }
}
