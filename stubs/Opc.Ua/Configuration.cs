// Stand-in OPC UA stack: the client application configuration (Opc.Ua), the endpoint description a
// session connects through, the user identity, and Opc.Ua.Configuration.ApplicationInstance with its
// application certificate check (a self-signed certificate kept in the configured directory stores).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2 }

    public sealed class ApplicationConfiguration
    {
        public string? ApplicationName { get; set; }

        public string? ApplicationUri { get; set; }

        public ApplicationType ApplicationType { get; set; }

        public SecurityConfiguration SecurityConfiguration { get; set; } = new();

        public TransportConfigurationCollection TransportConfigurations { get; set; } = new();

        public TransportQuotas TransportQuotas { get; set; } = new();

        public ClientConfiguration ClientConfiguration { get; set; } = new();

        public TraceConfiguration TraceConfiguration { get; set; } = new();

        public CertificateValidator CertificateValidator { get; set; } = new();
    }

    public sealed class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; } = new();

        public CertificateTrustList TrustedIssuerCertificates { get; set; } = new();

        public CertificateTrustList TrustedPeerCertificates { get; set; } = new();

        public CertificateTrustList RejectedCertificateStore { get; set; } = new();

        public bool AddAppCertToTrustedStore { get; set; }

        public bool RejectSHA1SignedCertificates { get; set; }

        public ushort MinimumCertificateKeySize { get; set; }
    }

    public sealed class CertificateIdentifier
    {
        public string? StoreType { get; set; }

        public string? StorePath { get; set; }

        public string? SubjectName { get; set; }
    }

    public sealed class CertificateTrustList
    {
        public string? StoreType { get; set; }

        public string? StorePath { get; set; }
    }

    public sealed class TransportConfiguration;

    public sealed class TransportConfigurationCollection : List<TransportConfiguration>;

    public sealed class TransportQuotas
    {
        public int OperationTimeout { get; set; }

        public int MaxMessageSize { get; set; }

        public int MaxArrayLength { get; set; }
    }

    public sealed class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
    }

    public sealed class TraceConfiguration;

    public sealed class CertificateValidator
    {
        public bool AutoAcceptUntrustedCertificates { get; set; }
    }

    public sealed class EndpointDescription
    {
        public string EndpointUrl { get; set; } = "";

        public string SecurityPolicyUri { get; set; } = SecurityPolicies.None;

        public MessageSecurityMode SecurityMode { get; set; } = MessageSecurityMode.None;
    }

    public sealed class EndpointConfiguration
    {
        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) => new();
    }

    public sealed class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration? configuration) =>
            Description = description;

        internal EndpointDescription Description { get; }
    }

    /// <summary>Anonymous (no arguments) or a user name and password.</summary>
    public sealed class UserIdentity
    {
        public UserIdentity() { }

        public UserIdentity(string username, string? password)
        {
            Username = username;
            Password = password;
        }

        internal string? Username { get; }

        internal string? Password { get; }
    }
}

namespace Opc.Ua.Configuration
{
    public sealed class ApplicationInstance
    {
        public string? ApplicationName { get; set; }

        public ApplicationType ApplicationType { get; set; }

        public ApplicationConfiguration? ApplicationConfiguration { get; set; }

        /// <summary>
        /// Makes sure the application has its certificate: a PFX for the subject in the own store's
        /// <c>private</c> folder, created self-signed (RSA, <paramref name="minimumKeySize"/> bits, SHA-256, two years)
        /// when missing, its public part in <c>certs</c> (and in the trusted peer store when
        /// AddAppCertToTrustedStore). True when the certificate is in date and its key is big enough.
        /// </summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize)
        {
            var configuration = ApplicationConfiguration ?? throw new InvalidOperationException("The application configuration is not set.");
            var security = configuration.SecurityConfiguration;
            string subject = security.ApplicationCertificate.SubjectName ?? "CN=" + (ApplicationName ?? configuration.ApplicationName);
            string own = Environment.ExpandEnvironmentVariables(security.ApplicationCertificate.StorePath
                ?? throw new InvalidOperationException("The application certificate store path is not set."));
            string file = Path.Combine(own, "private", string.Concat(subject.Split(Path.GetInvalidFileNameChars())) + ".pfx");

            X509Certificate2 certificate;
            if (File.Exists(file))
            {
                certificate = X509CertificateLoader.LoadPkcs12FromFile(file, null);
            }
            else
            {
                using var rsa = RSA.Create(Math.Max((int)minimumKeySize, (int)security.MinimumCertificateKeySize));
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (configuration.ApplicationUri is { } uri)
                {
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddUri(new Uri(uri));
                    request.CertificateExtensions.Add(san.Build());
                }
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(2));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, certificate.Export(X509ContentType.Pfx));
                WritePublic(Path.Combine(own, "certs"), certificate);
                if (security.AddAppCertToTrustedStore && security.TrustedPeerCertificates.StorePath is { } trusted)
                    WritePublic(Path.Combine(Environment.ExpandEnvironmentVariables(trusted), "certs"), certificate);
            }

            using (certificate)
            {
                int keySize = certificate.GetRSAPublicKey()?.KeySize ?? 0;
                DateTime now = DateTime.Now;
                return Task.FromResult(keySize >= minimumKeySize && certificate.NotBefore <= now && now <= certificate.NotAfter);
            }

            static void WritePublic(string folder, X509Certificate2 certificate)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, certificate.Thumbprint + ".der"), certificate.Export(X509ContentType.Cert));
            }
        }
    }
}
