// The stand-ins' https certificate: self-signed for 127.0.0.1, made once and kept in this user's
// data folder. When it is made, Mono is told to trust it for this user (cert-sync --user), so
// EdgeOS, which runs on Mono here, accepts the stand-ins' https addresses as it would a real server's.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EdgeOS.Services;

internal static class Certificate
{
    public static X509Certificate2 Load()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var pfx = Path.Combine(dir, "edgeos-standin.pfx");
        if (!File.Exists(pfx))
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("127.0.0.1");      // Mono matches the host against DNS names only
            req.CertificateExtensions.Add(names.Build());
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            var crt = Path.ChangeExtension(pfx, ".crt");
            File.WriteAllText(crt, cert.ExportCertificatePem());
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
            using var sync = Process.Start(new ProcessStartInfo("cert-sync", $"--user --quiet \"{crt}\"") { RedirectStandardOutput = true })!;
            sync.StandardOutput.ReadToEnd();
            sync.WaitForExit();
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
