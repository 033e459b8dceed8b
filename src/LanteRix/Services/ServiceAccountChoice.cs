using System.IO;
using Microsoft.Win32;

namespace LanteRix.Services;

/// <summary>
/// The account the service runs under: the virtual account <c>NT SERVICE\&lt;service&gt;</c>, unless the replaced
/// service ran under another account whose keys in <c>&lt;installDir&gt;\DataProtectionKeys</c> the new service
/// must keep reading – the keys are protected for that account, so another one would not read them.
/// </summary>
public static class ServiceAccountChoice
{
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Built-in accounts SCM accepts without a password (<c>sc create obj=</c>), by the SID of each; the name
    /// <c>LocalSystem</c> is SCM's own and does not translate to a SID.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltInAccounts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LocalSystem"] = MachineKeysAccess.SystemSid,
        [@"NT AUTHORITY\SYSTEM"] = MachineKeysAccess.SystemSid,
        [@"NT AUTHORITY\LocalService"] = "S-1-5-19",
        [@"NT AUTHORITY\LOCAL SERVICE"] = "S-1-5-19",
        [@"NT AUTHORITY\NetworkService"] = "S-1-5-20",
        [@"NT AUTHORITY\NETWORK SERVICE"] = "S-1-5-20"
    };

    /// <summary>
    /// An account for the service. <see cref="Sid"/> is null when it is not known yet (the virtual account gets
    /// one only with its service); <see cref="IcaclsPrincipal"/> is the SID form icacls takes on any language of
    /// Windows when the SID is known.
    /// </summary>
    public sealed record Choice(string Name, string? Sid, string IcaclsPrincipal, bool IsVirtual, string? Reason);

    /// <summary>
    /// The chosen account, the one the replaced service ran under (null when none could be read), whether the key
    /// ring holds keys, and whether the chosen account lacks the profile that creating keys needs.
    /// </summary>
    public sealed record Decision(Choice Account, string? PreviousAccount, Ternary KeyRingHasKeys,
        bool WillFailToCreateKeys);

    /// <summary>The virtual account of the service.</summary>
    public static Choice Virtual(string serviceName)
    {
        var name = $@"NT SERVICE\{serviceName}";
        // The SID stays null because the virtual account has one only after its service exists.
        // The name itself serves icacls.
        return new Choice(name, null, name, true, null);
    }

    public static Decision Decide(string serviceName, string installDir, IEnumerable<string> serviceNamesToRemove)
    {
        // The first service in the given order whose ObjectName can be read supplies the previous
        // account.
        var previous = serviceNamesToRemove.Select(ObjectNameOf).FirstOrDefault(name => name is not null);
        var keyRing = Path.Combine(installDir, "DataProtectionKeys");
        // Only False, meaning no folder or no keys, drops the previous account. Unknown still
        // keeps it, since keys may be there. Names ending in '$' are kept as accounts that need no
        // password.
        var hasKeys = HasKeys(keyRing);

        // Kept only when it is usable without a password and its keys may be there; a virtual account of
        // another service belongs to that service.
        var account = previous is not null
            && hasKeys != Ternary.False
            && !previous.Equals(Virtual(serviceName).Name, StringComparison.OrdinalIgnoreCase)
            && (BuiltInAccounts.ContainsKey(previous) || previous.EndsWith('$'))
                ? Kept(previous, keyRing, hasKeys)
                : Virtual(serviceName);

        // Keys are created only when the ring holds none; doing so needs the account's profile.
        var profile = account.Sid is { } sid
            ? ServiceAccountProfile.ForSid(new System.Security.Principal.SecurityIdentifier(sid))
            : account.IsVirtual
                ? ServiceAccountProfile.For(serviceName)
                : new ServiceAccountProfile.Result(false, null, null);

        // Creating keys is expected whenever the ring is not known to hold keys, so Unknown counts
        // too. A kept account whose SID could not be found has no profile here, so it is marked as
        // failing.
        return new Decision(account, previous, hasKeys, hasKeys != Ternary.True && !profile.Exists);
    }

    /// <summary>A log line: why creating the keys under the account will fail.</summary>
    public static string KeyCreationNote(string accountName)
        => $"Účet služby '{accountName}' nemá profil používateľa, ktorý API potrebuje na vytvorenie šifrovacích " +
           "kľúčov pre secrets (DPAPI v kontexte používateľa) – zápis secrets pravdepodobne zlyhá, kým API " +
           "nechráni kľúče na úrovni stroja (ProtectKeysWithDpapi(true)).";

    /// <summary>
    /// Whether the key ring holds keys (<c>key-*.xml</c>, as ASP.NET Core Data Protection names them): no folder
    /// means none; a folder that cannot be read leaves it unknown.
    /// </summary>
    internal static Ternary HasKeys(string keyRing)
    {
        try
        {
            // Only key-*.xml at the top of the folder counts. Any stops at the first match.
            return Directory.EnumerateFiles(keyRing, "key-*.xml").Any() ? Ternary.True : Ternary.False;
        }
        catch (DirectoryNotFoundException)
        {
            return Ternary.False;
        }
        catch (Exception)
        {
            // Other errors, such as access denied, leave the answer unknown rather than false.
            return Ternary.Unknown;
        }
    }

    private static Choice Kept(string name, string keyRing, Ternary hasKeys)
    {
        // Built-in names are mapped directly because LocalSystem does not translate to a SID.
        // Other names are looked up.
        var sid = BuiltInAccounts.TryGetValue(name, out var known) ? known : MachineKeysAccess.SidOf(name);
        var why = hasKeys == Ternary.True
            ? $"pod ním bežala pôvodná služba a jej šifrovacie kľúče v '{keyRing}' musí nová služba vedieť čítať"
            : $"pod ním bežala pôvodná služba a adresár kľúčov '{keyRing}' sa nepodarilo prečítať – ak sú v ňom " +
              "kľúče, musí ich nová služba vedieť čítať";

        // icacls takes "*SID" on any language of Windows. Without a SID, the name is passed as
        // read from the registry.
        return new Choice(name, sid, sid is null ? name : "*" + sid, false, why);
    }

    /// <summary>The account a service runs under (<c>ObjectName</c> in its registry entry), or null.</summary>
    private static string? ObjectNameOf(string serviceName)
    {
        // Off Windows, no previous account is found, so Decide falls back to the virtual account.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + @"\" + serviceName);
            // An empty ObjectName counts as none. The value is trimmed before it is compared
            // against the virtual and built-in names.
            return key?.GetValue("ObjectName") is string { Length: > 0 } name ? name.Trim() : null;
        }
        catch
        {
            // An unreadable entry is treated as no previous service.
            return null;
        }
    }
}
