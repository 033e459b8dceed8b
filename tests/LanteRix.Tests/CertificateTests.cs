using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LanteRix.Models;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>HTTPS certificate: which certificate the configuration of the service names, and the self-signed one
/// that only the machine store of Windows takes.</summary>
public class CertificateTests
{
    /// <summary>A certificate from the store is found by subject in LocalMachine and must be valid; the PFX
    /// fields are not written then (the PFX case is in InstallRulesTests). Without HTTPS there is no endpoint.</summary>
    [Theory]
    [InlineData(true, """{"Subject":"api.firma.sk","Store":"WebHosting","Location":"LocalMachine","AllowInvalid":false}""")]
    [InlineData(false, null)]
    public void ConfigurationNamesTheCertificateChosen(bool https, string? certificate)
    {
        // GetTempFileName creates an empty file, which CreateInitialAppsettings writes over.
        var path = Path.GetTempFileName();
        try
        {
            var settings = new InstallSettings
            {
                Port = 5443, Https = https, UseCertificateStore = true, CertificateSubject = "api.firma.sk",
                CertificateStoreName = "WebHosting", CertificatePfxPath = "api.pfx", CertificatePfxPassword = "pfx",
            };

            new InstallerService().CreateInitialAppsettings(path, settings);

            var root = JsonNode.Parse(File.ReadAllText(path))!;
            // The scheme of Urls follows Https; the port is the same either way.
            Assert.Equal(https ? "https://*:5443" : "http://*:5443", (string?)root["Urls"]);
            // The whole Certificate object is compared as text, so any PFX field written beside
            // the store fields fails the store case.
            Assert.Equal(certificate, root["Kestrel"]?["Endpoints"]?["Https"]?["Certificate"]?.ToJsonString());
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>Outside Windows the machine store is read-only: the creation throws before it stores anything, which
    /// the view model shows as Cert_SelfSignedFailed. (On Windows it would install the certificate: not run there.)</summary>
    [Fact]
    public void SelfSignedCertificateNeedsTheWindowsMachineStore()
    {
        if (OperatingSystem.IsWindows())
            return;
        // The array is the certificate's names; "localhost" is among them.
        Assert.Throws<CryptographicException>(() =>
            CertificateService.CreateAndInstallSelfSigned("lanterix-test", ["lanterix-test", "localhost"]));
    }
}
