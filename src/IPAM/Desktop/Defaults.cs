namespace IPAM.Desktop;

/// <summary>
/// Build-time defaults for the configuration prefill.
/// </summary>
internal static class Defaults
{
    /// <summary>
    /// Being const, these values are compiled into the binary, so changing them needs a rebuild.
    /// </summary>
    public const string Name = "Northgate Central";
    public const string Url = "https://10.112.80.16";
}
