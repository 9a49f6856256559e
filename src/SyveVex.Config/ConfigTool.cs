/*
 * Reads at most 65536 bytes from standard input, encrypts them with Windows DPAPI at machine
 * scope, and writes the Base64 result. It exits with 0 on success, 2 for bad arguments or input
 * size, and 1 for any exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal static class ConfigTool {
    private static int Main(string[] args) {
        if (args.Length != 1 || args[0] != "protect-machine") {
            return 2;
        }

        byte[] input = null;
        try {
            using (Stream stdin = Console.OpenStandardInput()) {
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buf = new byte[4096];
                    int n;
                    while ((n = stdin.Read(buf, 0, buf.Length)) > 0) {
                        // The check runs before each write, so the 65537th byte causes exit code
                        // 2.
                        if (ms.Length + n > 65536L) return 2;
                        ms.Write(buf, 0, n);
                    }
                    input = ms.ToArray();
                }
            }
            if (input.Length == 0) return 2;
            // With machine scope, any account on this computer can decrypt the result.
            byte[] protectedBytes = ProtectedData.Protect(input, null, DataProtectionScope.LocalMachine);
            Console.Write(Convert.ToBase64String(protectedBytes));
            return 0;
        } catch {
            return 1;
        } finally {
            // Zeroes the plaintext buffer after success or failure, once it has been assigned.
            if (input != null) Array.Clear(input, 0, input.Length);
        }
    }
}
