/*
 * Holds the customer support portal address as a constant.
 */
namespace LanteRix.Services;

public static class SupportInfo
{
    public const string CustomerPortalUrl = "https://support.product.example/";
}
