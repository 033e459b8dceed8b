using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>
/// The service account decision as far as it is reached off Windows: no previous service can be read, so the
/// virtual account is chosen, and the key ring's state decides whether keys will be created.
/// </summary>
public class ServiceAccountChoiceTests
{
    [Theory]
    [InlineData(null, Ternary.False)]                                        // no key ring folder
    [InlineData("", Ternary.False)]                                          // empty folder
    [InlineData("revocation-1.xml,readme.txt", Ternary.False)]               // no key among the files
    [InlineData("revocation-1.xml,key-0f8c.xml", Ternary.True)]
    [InlineData("<loop>", Ternary.Unknown)]                                  // folder that cannot be read
    public void VirtualAccountIsChosenAndTheKeyRingIsRead(string? files, Ternary hasKeys)
    {
        // Each case gets its own fresh install folder, so key rings never leak between cases; the
        // finally block removes it.
        var installDir = Directory.CreateTempSubdirectory("lanterix-keyring").FullName;
        try
        {
            var keyRing = Path.Combine(installDir, "DataProtectionKeys");
            if (files == "<loop>")
            {
                // A link pointing at itself cannot be resolved, so the key ring exists but cannot
                // be read, which must give Unknown rather than False.
                File.CreateSymbolicLink(keyRing, keyRing);
            }
            else if (files is not null)
            {
                Directory.CreateDirectory(keyRing);
                // RemoveEmptyEntries makes the empty string create the folder with no files in it.
                foreach (var name in files.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    File.WriteAllText(Path.Combine(keyRing, name), "<key />");
                }
            }

            // Although the service's own name is among those passed, PreviousAccount is still
            // expected to be null here.
            var decision = ServiceAccountChoice.Decide("LorrilioTest", installDir, ["LorrilioTest", "OldApi"]);

            Assert.Equal(ServiceAccountChoice.Virtual("LorrilioTest"), decision.Account);
            Assert.Equal(@"NT SERVICE\LorrilioTest", decision.Account.Name);
            Assert.Equal(decision.Account.Name, decision.Account.IcaclsPrincipal);
            Assert.True(decision.Account.IsVirtual);
            Assert.Null(decision.Account.Sid);
            Assert.Null(decision.PreviousAccount);
            Assert.Equal(hasKeys, decision.KeyRingHasKeys);
            // Keys are created unless the ring holds some, and the account's profile cannot be found here.
            Assert.Equal(hasKeys != Ternary.True, decision.WillFailToCreateKeys);
        }
        finally
        {
            Directory.Delete(installDir, recursive: true);
        }
    }
}
