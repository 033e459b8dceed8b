using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace LanteRix.Services;

/// <summary>
/// Zistenie, či Windows účet služby <c>NT SERVICE\&lt;služba&gt;</c> má
/// profil.
/// Zisťuje sa to zo zoznamu profilov v registri (ProfileList), nie
/// rozbalením <c>%USERPROFILE%</c>.
/// <para>
/// Záznam v zozname profilov sa hľadá podľa <b>SID</b> účtu, ktorý sa odvodí
/// z mena účtu. Test preto funguje pre ľubovoľný účet a nespolieha sa na
/// natvrdo zadané meno.
/// </para>
/// </summary>
public static class ServiceAccountProfile
{
    private const string ProfileListKey =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>
    /// Výsledok testu: ak profil nie je použiteľný, <see cref="Reason"/>
    /// hovorí dôvod, aby bolo z hlásenia hneď vidieť, o čo ide.
    /// </summary>
    public sealed record Result(bool Exists, string? Path, string? Reason);

    public static Result For(string serviceName)
    {
        SecurityIdentifier sid;
        try
        {
            sid = (SecurityIdentifier)
                new NTAccount("NT SERVICE", serviceName).Translate(typeof(SecurityIdentifier));
        }
        catch (Exception ex)
        {
            return new Result(
                false, null,
                $"SID účtu 'NT SERVICE\\{serviceName}' sa nepodarilo zistiť ({ex.Message}), " +
                "takže sa profil nedá ani vyhľadať");
        }
        return ForSid(sid);
    }

    public static Result ForSid(SecurityIdentifier sid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ProfileListKey + @"\" + sid.Value);
            if (key is null)
            {
                // Záznam s príponou .bak znamená poškodený profil. Preto
                // namiesto "nemá profil" hovoríme "profil je poškodený".
                using var bak = Registry.LocalMachine.OpenSubKey(ProfileListKey + @"\" + sid.Value + ".bak");
                if (bak is not null)
                {
                    return new Result(
                        false, bak.GetValue("ProfileImagePath") as string,
                        "jeho profil je v registri vedený ako poškodený (záznam '.bak' v ProfileList) – " +
                        "služba Profily používateľov ho nedokázala načítať");
                }

                return new Result(
                    false, null,
                    "v zozname profilov (ProfileList) preň nie je záznam – " +
                    "Windows profil pri prvom štarte služby nevytvoril");
            }

            // Cesta je v registri zvyčajne s premennými prostredia (%SystemRoot%…),
            // preto sa pred kontrolou adresára rozbalí.
            var raw = key.GetValue("ProfileImagePath") as string;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new Result(false, null, "záznam v ProfileList existuje, ale neobsahuje cestu k profilu");
            }

            var path = Environment.ExpandEnvironmentVariables(raw);

            if (!Directory.Exists(path))
            {
                return new Result(
                    false, path,
                    "register naň ukazuje, ale adresár profilu na disku nie je");
            }

            return new Result(true, path, null);
        }
        catch (Exception ex)
        {
            return new Result(false, null, "zoznam profilov sa nepodarilo prečítať: " + ex.Message);
        }
    }
}
