// Part of the stand-in servers: the self-signed TLS certificate of the Deepgram stand-in, for
// localhost and 127.0.0.1. It is written as PEM so clients can trust it through SSL_CERT_FILE.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace InterviewCopilot.Servers;

public static class StandInCertificate
{
    public const string CertificateFileName = "standin-cert.pem";
    private const string KeyFileName = "standin-key.pem";

    /// <summary>The certificate kept in <paramref name="directory"/>, made there first if absent or expired.</summary>
    public static (X509Certificate2 Certificate, string PemPath) LoadOrCreate(string directory)
    {
        Directory.CreateDirectory(directory);
        var certPath = Path.Combine(directory, CertificateFileName);
        var keyPath = Path.Combine(directory, KeyFileName);
        using var mutex = new Mutex(false, "InterviewCopilotStandInCertificate");
        mutex.WaitOne();
        try
        {
            if (File.Exists(certPath) && File.Exists(keyPath))
            {
                var existing = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                if (existing.NotAfter > DateTime.Now.AddDays(1)) return (Exportable(existing), certPath);
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certPath, created.ExportCertificatePem());
            return (Exportable(created), certPath);
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    // TLS servers want the key bound as PKCS#12 holds it, not as an ephemeral handle.
    private static X509Certificate2 Exportable(X509Certificate2 certificate) =>
        X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
