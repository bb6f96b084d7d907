using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Certificates;

/// <summary>
/// Where a Selravo host keeps its certificates' secrets on disk - each PKCS#12 file's password in a
/// sidecar beside it, the Pulse pins - written readable by the owner only, and how a root certificate
/// is put into the operating system's trust store.
/// </summary>
public static class SelravoCertificateStore
{
    /// <summary>The suffix of a certificate's password sidecar.</summary>
    private const string PasswordFileSuffix = ".password";

    /// <summary>Where a root is dropped for <c>update-ca-certificates</c> on Linux.</summary>
    private const string LinuxAnchorDirectory = "/usr/local/share/ca-certificates";

    /// <summary>The password sidecar that belongs to <paramref name="certificatePath"/>.</summary>
    public static string GetPasswordFilePath(string certificatePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);
        return certificatePath + PasswordFileSuffix;
    }

    /// <summary>
    /// The password file for the certificate at <paramref name="certificatePath"/>. A certificate's
    /// password travels with the file, so it is the sidecar beside it whatever the settings say.
    /// </summary>
    public static string ResolvePasswordPath(string certificatePath, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return GetPasswordFilePath(certificatePath);
    }

    /// <summary>The password stored at <paramref name="passwordPath"/>.</summary>
    /// <exception cref="FileNotFoundException">No password is stored there.</exception>
    public static string LoadPassword(string passwordPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passwordPath);
        return File.ReadAllText(passwordPath, Encoding.UTF8);
    }

    /// <summary>The password of the certificate at <paramref name="certificatePath"/>.</summary>
    public static string LoadCertificatePassword(string certificatePath, IConfiguration configuration)
        => LoadPassword(ResolvePasswordPath(certificatePath, configuration));

    /// <summary>The password stored at <paramref name="passwordPath"/>, or a new one, stored there first.</summary>
    public static string ResolveOrCreatePassword(string passwordPath)
    {
        if (File.Exists(passwordPath))
            return LoadPassword(passwordPath);

        var password = GeneratePassword();
        SavePassword(passwordPath, password);
        return password;
    }

    /// <summary>A random password: 32 bytes from the system's cryptographic generator.</summary>
    public static string GeneratePassword()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Stores <paramref name="password"/> at <paramref name="passwordPath"/>, readable by the owner only.</summary>
    public static void SavePassword(string passwordPath, string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        WriteOwnerOnly(passwordPath, Encoding.UTF8.GetBytes(password));
    }

    /// <summary>Writes <paramref name="certificate"/> with its private key to <paramref name="path"/> as PKCS#12.</summary>
    public static void Save(X509Certificate2 certificate, string path, string password)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        WriteOwnerOnly(path, certificate.Export(X509ContentType.Pfx, password));
    }

    /// <summary>
    /// Writes <paramref name="data"/> to <paramref name="path"/>, replacing it, with permissions for the
    /// file's owner only where the platform has Unix modes.
    /// </summary>
    public static void WriteOwnerOnly(string path, byte[] data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(data);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, data);
            return;
        }

        const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.Create,
                   Access = FileAccess.Write,
                   Share = FileShare.None,
                   UnixCreateMode = ownerOnly,
               }))
        {
            stream.Write(data);
        }

        // An existing file keeps its mode on create, so it is narrowed as well.
        File.SetUnixFileMode(path, ownerOnly);
    }

    /// <summary>The pin stored at <paramref name="path"/>, or <c>null</c> when none is.</summary>
    public static string? LoadPin(string path)
    {
        if (!File.Exists(path))
            return null;

        var pin = File.ReadAllText(path, Encoding.UTF8).Trim();
        return pin.Length == 0 ? null : pin;
    }

    /// <summary>
    /// Stores <paramref name="pin"/> at <paramref name="path"/>. A write that fails leaves no pin, which
    /// the caller sees on reading it back.
    /// </summary>
    public static void SavePin(string path, string pin)
    {
        try
        {
            WriteOwnerOnly(path, Encoding.UTF8.GetBytes(pin));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported by the caller's read-back.
        }
    }

    /// <summary>Whether <paramref name="certificate"/> is among the trusted roots at <paramref name="location"/>.</summary>
    public static bool IsInTrustStore(X509Certificate2 certificate, StoreLocation location)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        try
        {
            using var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, validOnly: false).Count > 0;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The install mode set by <c>Pulse:Cert:Install</c>: <c>true</c> always installs, <c>false</c>
    /// never does, and anything else (absent included) installs where no elevation is needed.
    /// </summary>
    public static OsTrustInstallMode ReadOsTrustInstallMode(string? value)
    {
        if (bool.TryParse(value?.Trim(), out var install))
            return install ? OsTrustInstallMode.Always : OsTrustInstallMode.Never;

        return Enum.TryParse<OsTrustInstallMode>(value?.Trim(), ignoreCase: true, out var mode) && Enum.IsDefined(mode)
            ? mode
            : OsTrustInstallMode.Auto;
    }

    /// <summary>
    /// Puts <paramref name="root"/> among the operating system's trusted roots, as far as
    /// <paramref name="mode"/> allows. <see cref="OsTrustInstallMode.Auto"/> writes the machine store
    /// on Windows and, on Linux, leaves the system store, which takes root, alone and trusts the root
    /// in the current user's store instead;
    /// <see cref="OsTrustInstallMode.Always"/> writes both and throws when it cannot.
    /// </summary>
    /// <param name="root">The root certificate (public part only).</param>
    /// <param name="name">The file name the root is installed under where the store is a directory.</param>
    /// <param name="mode">How far to go.</param>
    public static OsTrustInstallOutcome InstallForHost(X509Certificate2 root, string name, OsTrustInstallMode mode)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (mode == OsTrustInstallMode.Never)
            return OsTrustInstallOutcome.Skipped;

        if (IsInTrustStore(root, StoreLocation.LocalMachine))
            return OsTrustInstallOutcome.AlreadyTrusted;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(root);
                return OsTrustInstallOutcome.Installed;
            }
            catch (CryptographicException) when (mode == OsTrustInstallMode.Auto)
            {
                return OsTrustInstallOutcome.ProcessStoreOnly;
            }
        }

        if (OperatingSystem.IsLinux())
        {
            if (mode == OsTrustInstallMode.Auto)
            {
                // The current user's Root store needs no root, and .NET's chain building honours it.
                using var userRoots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                userRoots.Open(OpenFlags.ReadWrite);
                userRoots.Add(root);
                return OsTrustInstallOutcome.ProcessStoreOnly;
            }

            if (!Environment.IsPrivilegedProcess)
                throw new UnauthorizedAccessException("Installing into the system trust store needs root.");

            Directory.CreateDirectory(LinuxAnchorDirectory);
            File.WriteAllText(Path.Combine(LinuxAnchorDirectory, name + ".crt"), root.ExportCertificatePem() + "\n");

            using var update = Process.Start(new ProcessStartInfo("update-ca-certificates")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }) ?? throw new InvalidOperationException("update-ca-certificates could not be started.");
            var error = update.StandardError.ReadToEnd();
            update.StandardOutput.ReadToEnd();
            update.WaitForExit();
            if (update.ExitCode != 0)
                throw new InvalidOperationException($"update-ca-certificates exited with {update.ExitCode}: {error.Trim()}");

            return OsTrustInstallOutcome.Installed;
        }

        if (mode == OsTrustInstallMode.Auto)
            return OsTrustInstallOutcome.ProcessStoreOnly;

        throw new PlatformNotSupportedException("Installing a trusted root is supported on Windows and Linux only.");
    }

    /// <summary>How an operator trusts <paramref name="what"/> by hand, for the log.</summary>
    public static string DescribeManualTrust(string what)
        => $"To trust it on this machine, import {what} as a trusted root: on Windows into Trusted Root Certification " +
           "Authorities of the local machine (certlm.msc); on Linux copy it as a .crt file into " +
           $"{LinuxAnchorDirectory} and run update-ca-certificates as root; on macOS add it to the System keychain " +
           "and mark it trusted.";
}
