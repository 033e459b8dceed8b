using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteRix.Services;

/// <summary>
/// Prenos pôvodnej <c>appsettings.json</c> do novovygenerovanej konfigurácie LorrilioApi.
///
/// Algoritmus:
/// 1. Načítajú sa len sekcie, ktoré API reálne číta (whitelist
///    <see cref="ApiSectionNames"/>); ostatné sa len vypíšu do logu.
/// 2. Sekrety (<see cref="SecretPaths"/>) sa zo sekcií vyberú a vrátia zvlášť.
/// 3. Sekcie a cesty, ktoré spravuje inštalátor (<see cref="InstallerOwnedPaths"/>),
///    sa preskočia.
/// 4. Sekcie z <see cref="OverridingSectionNames"/> sa prenesú celé a prepíšu novú hodnotu.
/// 5. Chýbajúce sekcie sa skopírujú, pri existujúcich objektoch sa doplnia
///    len chýbajúce položky, inak sa nová hodnota ponechá.
/// 6. <see cref="EnsureRequiredModules"/> doplní povinné moduly do
///    <c>SpinApi:EnabledModules</c>.
/// </summary>
public static class AppsettingsCarryOver
{
    private const string SpinApiSectionName = "SpinApi";
    private const string EnabledModulesPropertyName = "EnabledModules";

    /// <summary>Zdrojová pravda o tom, čo LorrilioApi reálne číta.</summary>
    public static readonly string[] ApiSectionNames =
    {
        "AllowedHosts", "AllowedNetworkDirectories", "AppManagement", "AltevoAuthServerConfiguration", "AltevoLicServer",
        "AltevoLicServerUpdateLicenseBackgroundService", "DrMax", "EDocument", "Email", "EmailConfiguration",
        "ExampleEntity3", "ExchangeRateListImport", "Firmsio", "IdentityServerAuthentication", "Jira", "Kestrel",
        "LdapAuth", "Logging", "MailQueueService", "OpenBanking", "Proxy", "LorrilioHub", "LorrilioMobile", "LorrilioUpdate",
        "RabbitMqCertificates", "SendMailSmtpServer", "Serilog", "SpinApi", "SpinConnections", "SpinReminders",
        "SpinUpdate", "SystemMaintenance", "Tatrabanka", "TaxDataCzImport", "TimeSync", "TitanApi", "Urls", "UserAuth",
    };

    /// <summary>Sekcie a cesty, ktoré spravuje inštalátor – pôvodné hodnoty sa neprenášajú.</summary>
    public static readonly string[] InstallerOwnedPaths = { "Proxy", "Kestrel", "AppManagement", "SystemMaintenance:DLPassword", "SpinConnections:ConnectionString" };

    /// <summary>Sekcie, ktoré sa z pôvodnej konfigurácie prenesú celé a prepíšu novú hodnotu.</summary>
    public static readonly string[] OverridingSectionNames = { "SpinApi", "ExchangeRateListImport", "Serilog" };

    /// <summary>Cesty (oddelené <c>:</c>) k tajným hodnotám, ktoré sa z pôvodnej
    /// konfigurácie presúvajú do secrets.</summary>
    public static readonly string[] SecretPaths =
    {
        "LdapAuth:SpinConnectionString", "LdapAuth:ServiceUserPassword", "LorrilioMobile:ApiKey",
        "SpinConnections:AltevoInternalConnectionString", "SpinConnections:TokenValidationConnectionString",
        "SystemMaintenance:ServerAgent:ApiKey", "AltevoAuthServerConfiguration:ClientSecret",
        "AltevoLicServerUpdateLicenseBackgroundService:RabbitMqPassword", "SpinReminders:ApiKey", "DrMax:PdfInvoicer:Token",
        "Tatrabanka:ClientSecret", "Jira:SyncPassword", "Jira:TempoToken",
        "UserAuth:DbValidation:ConnectionStringTemplate", "ExampleEntity3:ClientSecret",
    };

    /// <summary>Načíta aplikačné sekcie = API-čitané. Objekty sa klonujú
    /// (<see cref="JsonNode"/> patrí iba jednému rodičovi).</summary>
    public static Dictionary<string, JsonNode> Read(string appsettingsPath, Action<string>? log = null)
    {
        // Case-insensitive keys let ExtractSecrets and Apply find sections regardless of how the
        // file cases them.
        Dictionary<string, JsonNode> result = new(StringComparer.OrdinalIgnoreCase);
        // A blank or missing path yields an empty dictionary without any log entry.
        if (string.IsNullOrWhiteSpace(appsettingsPath) || !System.IO.File.Exists(appsettingsPath)) return result;

        try
        {
            JsonObject? root = JsonProperties.Parse(System.IO.File.ReadAllText(appsettingsPath)) as JsonObject;
            if (root is null) { log?.Invoke("Pôvodnú konfiguráciu '" + appsettingsPath + "' sa nepodarilo prečítať – neplatný JSON."); return result; }

            List<string> ignored = new();
            foreach (KeyValuePair<string, JsonNode?> section in root)
            {
                // Sections with a null value are dropped silently and are not listed as ignored.
                if (section.Value is null) continue;
                if (!ApiSectionNames.Contains(section.Key, StringComparer.OrdinalIgnoreCase))
                {
                    ignored.Add(section.Key);
                    continue;
                }

                result[section.Key] = section.Value.DeepClone();
            }

            if (ignored.Count > 0)
                log?.Invoke("Sekcie pôvodnej konfigurácie, ktoré API nečíta (neprenášam ich): " + string.Join(", ", ignored));
        }
        catch (Exception ex)
        {
            // On any read or parse failure the error is logged and whatever was collected so far
            // is returned; the method does not throw.
            log?.Invoke("Pôvodnú konfiguráciu '" + appsettingsPath + "' sa nepodarilo prečítať: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Odstráni sekrety (<see cref="SecretPaths"/>) zo sekcií načítaných
    /// z pôvodného <c>appsettings</c> a vráti neprázdne hodnoty – cesta → hodnota.
    /// </summary>
    public static Dictionary<string, string> ExtractSecrets(IDictionary<string, JsonNode> sections, Action<string>? log = null)
    {
        Dictionary<string, string> extracted = new(StringComparer.Ordinal);
        foreach (string path in SecretPaths)
        {
            string[] segments = path.Split(':');
            // Paths without at least a section and a key are skipped, as are sections that were
            // not read.
            if (segments.Length < 2 || !sections.TryGetValue(segments[0], out JsonNode? node)) continue;
            JsonObject? current = node as JsonObject;
            if (current is null) continue;

            // Only the middle segments are walked. For "SystemMaintenance:ServerAgent:ApiKey" this
            // descends into ServerAgent and then reads ApiKey. If any step is not an object, the
            // path is skipped and nothing is removed.
            for (int index = 1; index < segments.Length - 1 && current is not null; index++)
                current = JsonProperties.Get(current, segments[index]) as JsonObject;

            if (current is null) continue;
            string key = segments[^1];
            string? value = JsonProperties.AsString(JsonProperties.Get(current, key));
            // The key is removed even when its value is blank, so an empty secret never stays in
            // the carried-over section, though it is not returned.
            JsonProperties.Remove(current, key);
            if (string.IsNullOrWhiteSpace(value)) continue;

            extracted[path] = value;
            log?.Invoke("Z pôvodnej konfigurácie preberám do secrets: " + path);
        }

        return extracted;
    }

    /// <summary>Aplikuje zachované sekcie na novogenerovaný <c>appsettings.json</c>.</summary>
    public static Outcome Apply(JsonObject target, IReadOnlyDictionary<string, JsonNode> sections)
    {
        Outcome outcome = new(new (), new (), new (), new (), new ());
        foreach (KeyValuePair<string, JsonNode> section in sections)
        {
            string name = section.Key; JsonNode source = section.Value;
            // Only whole section names are checked here. Nested owned paths are filtered in
            // MergeMissing, which overriding sections never pass through.
            if (IsOwned(name)) { outcome.Skipped.Add(name); continue; }

            if (OverridingSectionNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // Whether the name existed before decides if it is reported as Replaced or as
                // Copied.
                bool existed = JsonProperties.Get(target, name) is not null;
                JsonProperties.Set(target, name, source.DeepClone());
                (existed ? outcome.Replaced : outcome.Copied).Add(name); continue;
            }

            JsonNode? existing = JsonProperties.Get(target, name);
            if (existing is null)
            {
                // An absent object section is rebuilt through MergeMissing instead of being cloned
                // whole. This lets nested installer-owned paths such as
                // SpinConnections:ConnectionString be filtered out.
                if (source is JsonObject sourceObject) { JsonObject copy = new (); JsonProperties.Set(target, name, copy); MergeMissing(copy, sourceObject, name); }
                else JsonProperties.Set(target, name, source.DeepClone());
                outcome.Copied.Add(name);
                continue;
            }

            // A section is counted as Merged only if at least one key was added. Otherwise it is
            // Kept, and the target value wins, including when one side is an object and the other
            // is not.
            if (existing is JsonObject targetObject && source is JsonObject sourceObject2) { List<string> added = MergeMissing(targetObject, sourceObject2, name); if (added.Count > 0) { outcome.Merged.AddRange(added); continue; } }
            outcome.Kept.Add(name);
        }

        return outcome;
    }

    /// <summary>Doplní do cieľového objektu položky zo zdroja, ktoré v ňom chýbajú; vráti ich cesty.</summary>
    private static List<string> MergeMissing(JsonObject target, JsonObject source, string path)
    {
        List<string> added = new ();
        foreach (KeyValuePair<string, JsonNode?> property in source)
        {
            // The path uses the same ':' form as InstallerOwnedPaths, for example
            // "SpinConnections:ConnectionString".
            string propertyPath = path + ":" + property.Key;
            if (IsOwned(propertyPath)) continue;
            JsonNode? existing = JsonProperties.Get(target, property.Key);
            if (existing is null) { JsonProperties.Set(target, property.Key, property.Value?.DeepClone()); added.Add(propertyPath); continue; }
            // Only object-to-object pairs recurse. An existing scalar or array in the target is
            // left as it is.
            if (existing is JsonObject targetObject && property.Value is JsonObject sourceObject) added.AddRange(MergeMissing(targetObject, sourceObject, propertyPath));
        }

        return added;
    }

    /// <summary>Sekcia, o ktorú sa má starať len nový balíček.</summary>
    public static bool IsOwned(string path) => InstallerOwnedPaths.Contains(path, StringComparer.OrdinalIgnoreCase);

    /// <summary>Moduly, ktoré musia byť v <c>SpinApi:EnabledModules</c>.</summary>
    public static readonly string[] RequiredSpinApiModules = { "SpinEshop", "SpinUpdater" };

    /// <summary>Doplní <see cref="RequiredSpinApiModules"/> do <c>SpinApi:EnabledModules</c>
    /// (sekciu založí, ak neexistuje; hodnotu, ktorá nie je zoznam, zachová ako prvú položku).</summary>
    /// <returns>Doplnené položky – podklad pre log</returns>
    public static List<string> EnsureRequiredModules(JsonObject target, Action<string>? log = null)
    {
        List<string> added = new ();
        JsonObject? spinApi = JsonProperties.Get(target, SpinApiSectionName) as JsonObject;
        if (spinApi is null)
        {
            // A non-object SpinApi is logged with its content first, because it is replaced right
            // after.
            if (JsonProperties.Get(target, SpinApiSectionName) is { } badSection)
                log?.Invoke($"Sekcia '{SpinApiSectionName}' v pôvodnej konfigurácii nie je objekt, " +
                            $"nahrádzam ju použiteľnou. Pôvodný obsah: {badSection.ToJsonString()}");

            spinApi = new (); JsonProperties.Set(target, SpinApiSectionName, spinApi);
        }

        JsonArray enabledModules;
        JsonNode? existingModules = JsonProperties.Get(spinApi, EnabledModulesPropertyName);
        // An existing array is extended in place, so it needs no Set.
        if (existingModules is JsonArray existingArray) enabledModules = existingArray;
        else if (existingModules is null) { enabledModules = new (); JsonProperties.Set(spinApi, EnabledModulesPropertyName, enabledModules); }
        else
        {
            log?.Invoke("'SpinApi:EnabledModules' nie je zoznam – pôvodnú hodnotu zachovávam " +
                        "ako prvú položku.");

            // The clone is needed because existingModules is still attached to spinApi, and a
            // System.Text.Json node cannot be added to a second parent.
            JsonNode preserved = existingModules.DeepClone();
            enabledModules = new (preserved);
            JsonProperties.Set(spinApi, EnabledModulesPropertyName, enabledModules);
        }

        foreach (string required in RequiredSpinApiModules)
        {
            // Matching ignores case, so an entry "spineshop" already satisfies "SpinEshop" and no
            // duplicate is added.
            if (enabledModules.Any(entry =>
                string.Equals(JsonProperties.AsString(entry), required, StringComparison.OrdinalIgnoreCase))) continue;

            enabledModules.Add(required);
            added.Add(required);
        }

        return added;
    }

    /// <summary>Výsledok prenosu (a ponechania) pôvodnej konfigurácie do logu.</summary>
    public sealed record Outcome(List<string> Copied, List<string> Replaced, List<string> Merged, List<string> Kept, List<string> Skipped);
}
