using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LanteRix.Services;

/// <summary>
/// Vytvorí a nainštaluje samopodpísaný certifikát pre HTTPS.
/// </summary>
public static class CertificateService
{
    /// <summary>
    /// Vytvorí certifikát a nainštaluje ho do Local Machine\My
    /// a do dôveryhodných koreňových certifikačných autorít.
    /// Vyžaduje elevované práva.
    ///
    /// Predmet a vydavateľ sú rovnaké (samopodpísaný). Kľúč RSA 2048 a podpis SHA-256.
    /// </summary>
    /// <param name="subjectCommonName">CN predmetu, napr. server určený počítačovým menom.</param>
    /// <param name="dnsNames">DNS mená, pre ktoré bude certifikát platiť (SAN).</param>
    /// <returns>Certifikát vrátane súkromného kľúča.</returns>
    public static X509Certificate2 CreateAndInstallSelfSigned(string subjectCommonName, IEnumerable<string> dnsNames,
        int validYears = 5)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN={subjectCommonName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Nie je CA.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: false)); // serverAuth

        var san = new SubjectAlternativeNameBuilder();
        // Blank names are skipped and duplicates differing only in case are dropped; with no names
        // the SAN still lists both loopback addresses.
        foreach (var name in dnsNames.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            san.AddDnsName(name);
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(san.Build(critical: false));

        var now = DateTimeOffset.UtcNow;
        // NotBefore is set a day back so the certificate is already valid on machines whose clock
        // runs slightly behind.
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(validYears));

        // Cez PFX sa kľúč uloží natrvalo do úložiska počítača.
        var pfxPassword = Guid.NewGuid().ToString("N");
        // The certificate from CreateSelfSigned holds a key that is not persisted; re-importing
        // with MachineKeySet and PersistKeySet keeps the key after this process exits. The random
        // password serves only this round-trip.
        var certificate = X509CertificateLoader.LoadPkcs12(
            created.Export(X509ContentType.Pfx, pfxPassword), pfxPassword,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        // Removing first keeps repeated runs from piling up certificates with the same subject,
        // expired ones included.
        RemoveExistingBySubject(StoreName.My, StoreLocation.LocalMachine, subjectCommonName);
        RemoveExistingBySubject(StoreName.Root, StoreLocation.LocalMachine, subjectCommonName);

        using (var my = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            my.Open(OpenFlags.ReadWrite);
            my.Add(certificate);
        }

        using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            root.Open(OpenFlags.ReadWrite);
            // Only the public part goes into Root, so the private key is stored solely in My.
            using var publicOnly = X509CertificateLoader.LoadCertificate(
                created.Export(X509ContentType.Cert));
            root.Add(publicOnly);
        }

        // The caller owns the returned certificate and must dispose it.
        return certificate;
    }

    private static void RemoveExistingBySubject(StoreName storeName, StoreLocation storeLocation, string subjectCommonName)
    {
        using var store = new X509Store(storeName, storeLocation);
        store.Open(OpenFlags.ReadWrite);
        var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, $"CN={subjectCommonName}", validOnly: false);
        if (found.Count > 0)
            store.RemoveRange(found);
    }
}
