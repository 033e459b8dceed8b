/*
 * Fixed base addresses of the remote services the installer contacts; the version address is built
 * from the hub address.
 */
namespace LanteRix.Services;

public static class AltevoEndpoints
{
    public const string AltevoHub = "https://central.vendor.example";
    public const string AltevoHubVersion = $"{AltevoHub}/version";
    public const string Alis = "https://lic.vendor.example";
    public const string EmailSender = "https://mailer.vendor.example";
    public const string Ftp = "ftp://files.vendor.example";
}
