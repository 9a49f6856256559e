/*
 * Unpacks an embedded zip resource into a per-user cache folder keyed by the resource's SHA-256,
 * then starts the app executable from there. Main reuses a cached folder only when its .ready
 * marker holds the same hash and HasRuntime finds every listed file. Otherwise it extracts into a
 * temporary folder, writes the marker, and moves that folder into place. Any exception shows an
 * error dialog and returns 1, and finally deletes a temporary folder that was not moved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Portable
{
    [STAThread]
    private static int Main()
    {
        // Holds the temporary extraction path while it still needs cleanup; it is reset to null
        // after the move so finally never deletes the folder being launched.
        string deployment = null;
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string hash;
            using (Stream stream = assembly.GetManifestResourceStream("SyveVex.Payload.zip"))
            {
                if (stream == null) throw new IOException();
                using (SHA256 sha = SHA256.Create())
                {
                    // Produces 64 lowercase hex characters with no dashes; hashing consumes this
                    // stream, so the payload is opened again for extraction.
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveVex", "runtime");
            Directory.CreateDirectory(root);
            // Only the first 16 hex characters of the hash name the folder, so a changed payload
            // gets a different folder.
            string app = Path.Combine(root, "0.1.0-" + hash.Substring(0, 16));
            string marker = Path.Combine(app, ".ready");
            if (!File.Exists(marker) || File.ReadAllText(marker) != hash || !HasRuntime(app))
            {
                deployment = Path.Combine(root, "extract-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(deployment);
                // The trailing separator makes the prefix check reject a sibling such as
                // extract-abcX when the root is extract-abc.
                string fullRoot = Path.GetFullPath(deployment) + Path.DirectorySeparatorChar;
                using (Stream payload = assembly.GetManifestResourceStream("SyveVex.Payload.zip"))
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(deployment, entry.FullName));
                        // An entry like "../x" resolves outside the temporary folder and aborts
                        // the whole run.
                        if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException();
                        // Zip directory entries end in "/" and carry no data.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream source = entry.Open())
                        using (FileStream output = File.Create(target))
                        {
                            source.CopyTo(output);
                        }
                    }
                }
                // The marker is written only after every entry is copied, so a partial extraction
                // never looks ready.
                File.WriteAllText(Path.Combine(deployment, ".ready"), hash);
                // Directory.Move cannot overwrite an existing folder, so a stale one gets a unique
                // sibling name; the next run checks the plain name again and extracts again.
                if (Directory.Exists(app)) app = Path.Combine(root, "0.1.0-" + hash.Substring(0, 16) + "-" + Guid.NewGuid().ToString("N"));
                Directory.Move(deployment, app);
                deployment = null;
            }

            string exe = Path.Combine(app, "SyveVex.App.exe");
            if (!File.Exists(exe)) throw new IOException();
            ProcessStartInfo start = new ProcessStartInfo(exe);
            start.UseShellExecute = false;
            start.WorkingDirectory = app;
            // The launcher does not wait for the app; disposing only releases the process handle.
            using (Process process = Process.Start(start))
            {
                if (process == null) throw new IOException();
            }
            return 0;
        }
        catch
        {
            MessageBox.Show("Не удалось запустить SyveVex. Скопируй приложение заново и повтори запуск.", "SyveVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            if (deployment != null) try { Directory.Delete(deployment, true); } catch { }
        }
    }

    private static bool HasRuntime(string root)
    {
        // Paths are relative to the app folder and use backslash separators.
        string[] required = { "SyveVex.App.exe", "SyveVex.Config.exe", "SyveVex.Setup.exe", "Setup-Host.ps1", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "ui\\index.html", "host\\node.exe", "host\\SyveVex.SessionBroker.exe", "native\\SyveVex.SessionCapture.exe", "host\\src\\worker.mjs", "host\\cloudflared.exe", "host\\Run-Host.ps1", "native\\ScreenService.exe", "native\\ServiceHost.exe" };
        foreach (string item in required) if (!File.Exists(Path.Combine(root, item))) return false;
        return true;
    }
}
