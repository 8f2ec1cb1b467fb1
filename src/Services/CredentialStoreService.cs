/*
 * Keeps a single service principal client secret in per-user storage of the host OS. Each public
 * method asks OSService.getOSName for a code and dispatches on it: "W" goes to a DPAPI-encrypted
 * file, "M" to the macOS security tool, and any other value to the Linux secret-tool command.
 * Names are fixed, so there is one secret slot per user. Loading reports a missing secret through
 * the given IOutputService and returns null, so callers must handle null. Storing on macOS or
 * Linux throws when the tool fails, while deleting ignores the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ezsshShared.Services;

namespace ezssh.Services;

/// <summary>
/// Provides OS-specific credential storage for service principal client secrets.
/// Windows: encrypted file via DPAPI. macOS: Keychain. Linux: secret-tool (libsecret).
/// </summary>
public static class CredentialStoreService
{
    /// <summary>
    /// Store, load and delete all use these names; changing one strands secrets stored under the
    /// old value.
    /// </summary>
    private const string MacOsKeychainServiceName = "ezssh_sp";
    private const string MacOsKeychainAccountName = "service-principal-secret";
    private const string LinuxSecretServiceName = "ezssh";
    private const string LinuxSecretAccountName = "service-principal-secret";
    private const string WindowsEncryptedSecretFileName = "ezssh_sp_secret.dat";

    public static void StoreClientSecret(string clientSecret)
    {
        var osName = OSService.getOSName();
        if (osName.Equals("W"))
        {
            StoreClientSecretWindows(clientSecret);
        }
        else if (osName.Equals("M"))
        {
            StoreClientSecretMac(clientSecret);
        }
        else
        {
            StoreClientSecretLinux(clientSecret);
        }
    }

    public static string LoadClientSecret(IOutputService outputService)
    {
        var osName = OSService.getOSName();
        if (osName.Equals("W"))
        {
            return LoadClientSecretWindows(outputService);
        }
        else if (osName.Equals("M"))
        {
            return LoadClientSecretMac(outputService);
        }
        else
        {
            return LoadClientSecretLinux(outputService);
        }
    }

    public static void DeleteClientSecret()
    {
        var osName = OSService.getOSName();
        if (osName.Equals("W"))
        {
            DeleteClientSecretWindows();
        }
        else if (osName.Equals("M"))
        {
            DeleteClientSecretMac();
        }
        else
        {
            DeleteClientSecretLinux();
        }
    }

    [SupportedOSPlatform("windows")]
    private static void StoreClientSecretWindows(string clientSecret)
    {
        var filePath = Path.Combine(FileService.CreateFilePath(string.Empty, "ezssh"), WindowsEncryptedSecretFileName);
        var plainBytes = Encoding.UTF8.GetBytes(clientSecret);
        // CurrentUser scope means only the same Windows user can decrypt the file, and no extra
        // entropy is mixed in. WriteAllBytes overwrites any earlier secret.
        var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(filePath, encryptedBytes);
    }

    [SupportedOSPlatform("windows")]
    private static string LoadClientSecretWindows(IOutputService outputService)
    {
        var filePath = Path.Combine(FileService.CreateFilePath(string.Empty, "ezssh"), WindowsEncryptedSecretFileName);
        // A missing file is reported and turned into null rather than an exception.
        if (!File.Exists(filePath))
        {
            outputService.WriteError("Service principal secret not found. Please run 'ezssh login --service-principal' again.");
            return null;
        }
        var encryptedBytes = File.ReadAllBytes(filePath);
        // Throws CryptographicException, which is not caught here, if the file was written by
        // another user or is damaged.
        var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private static void DeleteClientSecretWindows()
    {
        var filePath = Path.Combine(FileService.CreateFilePath(string.Empty, "ezssh"), WindowsEncryptedSecretFileName);
        // Deleting when no file exists does nothing.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private static void StoreClientSecretMac(string clientSecret)
    {
        // security -i reads the command from standard input, so the secret does not appear in the
        // argument list. The secret is quoted, so one with spaces stays whole. -U updates an
        // existing item instead of failing on a duplicate.
        var psi = new ProcessStartInfo("/usr/bin/security")
        {
            ArgumentList = { "-i" },
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(psi);
        if (process == null)
        {
            throw new InvalidOperationException("Failed to start macOS security command.");
        }
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again. For example, a"b\c becomes "a\"b\\c".
        var quotedSecret = "\"" + clientSecret.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        process.StandardInput.WriteLine($"add-generic-password -U -s {MacOsKeychainServiceName} -a {MacOsKeychainAccountName} -w {quotedSecret}");
        // Closing standard input ends the command stream so the tool can exit, and WaitForExit has
        // to finish before ExitCode is read.
        process.StandardInput.Close();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            // Standard error is read only on failure and is carried in the exception text.
            var error = process.StandardError.ReadToEnd();
            throw new InvalidOperationException($"Failed to store secret in macOS Keychain: {error}");
        }
    }

    private static string LoadClientSecretMac(IOutputService outputService)
    {
        // -w makes the tool print only the password. Standard error is not redirected, so the
        // tool's own messages go straight to the console.
        var psi = new ProcessStartInfo("/usr/bin/security")
        {
            ArgumentList =
            {
                "find-generic-password",
                "-s", MacOsKeychainServiceName, "-a", MacOsKeychainAccountName,
                "-w"
            },
            RedirectStandardOutput = true
        };
        using var process = Process.Start(psi);
        // Trim removes the newline the tool prints. A process that failed to start leaves an empty
        // string, which takes the same not-found path as a missing item.
        var secret = process?.StandardOutput.ReadToEnd()?.Trim() ?? string.Empty;
        process?.WaitForExit();

        if (string.IsNullOrEmpty(secret))
        {
            outputService.WriteError("Service principal secret not found. Please run 'ezssh login --service-principal' again.");
            return null;
        }
        return secret;
    }

    private static void DeleteClientSecretMac()
    {
        var psi = new ProcessStartInfo("/usr/bin/security");
        psi.ArgumentList.Add("delete-generic-password");
        psi.ArgumentList.Add("-s");
        psi.ArgumentList.Add(MacOsKeychainServiceName);
        psi.ArgumentList.Add("-a");
        psi.ArgumentList.Add(MacOsKeychainAccountName);
        // The exit code is not checked, so deleting an item that does not exist passes silently.
        using var process = Process.Start(psi);
        process?.WaitForExit();
    }

    private static void StoreClientSecretLinux(string clientSecret)
    {
        var psi = new ProcessStartInfo("secret-tool")
        {
            ArgumentList =
            {
                "store",
                "--label=ezssh service principal secret",
                "service", LinuxSecretServiceName,
                "account", LinuxSecretAccountName
            },
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(psi);
        if (process == null)
        {
            throw new InvalidOperationException("Failed to start secret-tool. Ensure libsecret-tools is installed.");
        }
        // Write rather than WriteLine, so no newline is added to the stored secret; closing the
        // stream marks the end of the secret.
        process.StandardInput.Write(clientSecret);
        process.StandardInput.Close();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            var error = process.StandardError.ReadToEnd();
            throw new InvalidOperationException($"Failed to store secret via secret-tool: {error}");
        }
    }

    private static string LoadClientSecretLinux(IOutputService outputService)
    {
        var psi = new ProcessStartInfo("secret-tool")
        {
            ArgumentList =
            {
                "lookup",
                "service", LinuxSecretServiceName,
                "account", LinuxSecretAccountName
            },
            RedirectStandardOutput = true
        };
        using var process = Process.Start(psi);
        // Same handling as on macOS: output is trimmed, and an empty result or a process that
        // failed to start means not found.
        var secret = process?.StandardOutput.ReadToEnd()?.Trim() ?? string.Empty;
        process?.WaitForExit();

        if (string.IsNullOrEmpty(secret))
        {
            outputService.WriteError("Service principal secret not found. Please run 'ezssh login --service-principal' again.");
            return null;
        }
        return secret;
    }

    private static void DeleteClientSecretLinux()
    {
        var psi = new ProcessStartInfo("secret-tool");
        psi.ArgumentList.Add("clear");
        psi.ArgumentList.Add("service");
        psi.ArgumentList.Add(LinuxSecretServiceName);
        psi.ArgumentList.Add("account");
        psi.ArgumentList.Add(LinuxSecretAccountName);
        using var process = Process.Start(psi);
        // As on macOS, the exit code is ignored, so clearing a missing entry raises nothing.
        process?.WaitForExit();
    }
}
