namespace ezssh.Services;

/// <summary>
/// Attributes that tag the MSAL token cache entry in the Linux keyring.
/// </summary>
public static class AuthCacheConfig
{
    public static readonly KeyValuePair<string, string> LinuxKeyRingAttr1 = new("Version", "1");
    public static readonly KeyValuePair<string, string> LinuxKeyRingAttr2 = new("ProductGroup", "ezssh");
}
