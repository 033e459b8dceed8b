using System.Text.Json.Nodes;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>The proxy taken from an existing configuration, as the program reads and normalises it.</summary>
public class ProxyTests
{
    [Theory]
    [InlineData("""{ "proxy": { "enabled": "False", "url": " proxy:8080 " } }""", true, false)]
    [InlineData("""{ "Proxy": { "Url": "proxy:8080", } /* no Enabled */ }""", true, true)]
    [InlineData("""{ "Proxy": { "Enabled": true, "Url": "" } }""", false, false)]
    [InlineData("""{ "Proxy": { "Enabled": true, "Url": 8080 } }""", false, false)]
    [InlineData("""{ "Urls": "http://*:5000" }""", false, false)]
    public void ConfigurationDecidesAddressAndSwitch(string json, bool hasAddress, bool isOn)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        try
        {
            var proxy = ProxyDetectionService.ReadFromAppsettings(path);

            Assert.NotNull(proxy);
            Assert.Equal(hasAddress, proxy.HasAddress);
            Assert.Equal(isOn, proxy.IsOn);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("missing.json", null)]
    [InlineData("broken.json", "{ \"Proxy\": ")]
    public void NoReadableConfigurationIsNoAnswer(string? name, string? content)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            if (content is not null)
                File.WriteAllText(Path.Combine(folder, name!), content);

            Assert.Null(ProxyDetectionService.ReadFromAppsettings(name is null ? null : Path.Combine(folder, name)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void CredentialsInTheAddressAreTakenOutOfIt()
    {
        var root = JsonProperties.Parse("""
            { "PROXY": { "Enabled": "true", "Url": "proxy.local:3128", "Username": "jan", "Password": "heslo" },
              "Old": { "Proxy": { "Url": "http://eva:p%40ss@proxy.local:3128" } } }
            """)!.AsObject();

        var plain = ProxyDetectionService.Read(root);
        var embedded = ProxyDetectionService.Read((JsonObject)root["old"]!);

        Assert.Equal((true, "jan", "heslo"), (plain.IsOn, plain.Username, plain.Password));
        Assert.True(InstallerProxy.TryNormalize(plain.Url, out var normalized, out _, out var user, out _));
        Assert.Equal(("http://proxy.local:3128/", null), (normalized, user));

        Assert.Null(embedded.Enabled);
        Assert.True(InstallerProxy.TryNormalize(embedded.Url, out normalized, out var address, out user, out var password));
        Assert.Equal(("http://proxy.local:3128/", "eva", "p@ss"), (normalized, user, password));
        Assert.Empty(address!.UserInfo);
    }
}
