/*
 * Keeps a certificate and its SHA-256 fingerprint as compile-time constants, so both travel inside
 * the assembly and are visible only to code in the same assembly, since the class and its members
 * are internal.
 */
namespace IPAM.Desktop;

/// <summary>
/// The IPAM self-signed root CA certificate (base64 DER) and its SHA-256 fingerprint.
/// </summary>
internal static class BundledCertificate
{
    /// <summary>
    /// Sixty-four uppercase hex characters with no separators, the length of a 32-byte SHA-256
    /// digest; a plain string comparison matches only a digest rendered in this same case and form.
    /// </summary>
    internal const string Sha256 = "236EE1ACE3CED3F5C66EC8BC83D4BF5F7F9110CFC6B83CA811F218C421CB0276";

    /// <summary>
    /// The literal pieces join with no separator into one constant at compile time, so the line
    /// breaks cost nothing at run time, but any space or character added inside a piece would
    /// change the encoded bytes; the trailing "=" is base64 padding.
    /// </summary>
    internal const string Base64 =
        "MIIFdDCCA1ygAwIBAgIUR0TEKA4iNM6HPz5cPKvhs/exdPMwDQYJKoZIhvcNAQELBQAwQDEeMBwGA1" +
        "UECgwVSVBBTSBJbnRlcm5hbCBOZXR3b3JrMR4wHAYDVQQDDBVJUEFNIEludGVybmFsIFJvb3QgQ0E" +
        "wHhcNMjYxMTExMDYzOTU5WhcNMzYxMTA4MDYzOTU5WjBAMR4wHAYDVQQKDBVJUEFNIEludGVybmFs" +
        "IE5ldHdvcmsxHjAcBgNVBAMMFUlQQU0gSW50ZXJuYWwgUm9vdCBDQTCCAiIwDQYJKoZIhvcNAQEBB" +
        "QADggIPADCCAgoCggIBAIx+/8ejSd3Vp7J/DAwGSYOIOgx1nEIofH105WyOWMyEbXsM27sbZbfk" +
        "gk3ms/TO0TET4uBT09u8yneb0jkbwMKgZ0tgZPTx6ty543dHObBZWmvZAf6/JFbvDzzmSuMuUGq" +
        "gnUmzEQhzSX9WdPblazx/IRYaJtoLSFccAlefwkDrYQAh5z/QNiOem/YriKtLhvBSg0q89Gzj0oq" +
        "x+b+1ldm32pOAlvVNGucQqukEgbZolt5VYvDfQK1urjiiTphwBCzgjB2roOvi7m6SaGrSaBL46SiT" +
        "ZceEKyvfHfJlug54rsnpQD8Vu7K/ZP0YUI2+aRQMZUKcxgxoYRdryjZSy5tIgDt9IPMKpjQN3AIS" +
        "ZMCZSKIfyw4AoIaWwcIbRwAlEwjyIJlq30LmClC4OdXYVFelzMv1FT6Wzb2F+cRMIvIxLTOD6zyeI" +
        "p9i2oZslMjiA9R/Qob86yG+n/HOP1yGFBLrHLSBwgkq+Z/dGT2ZT4e0T84x819zMNh+QmcN/nkkhf" +
        "t1smzLmiPIKpZshtr3220oGzKQfd2dXinPYQ4gSnDjGP5/bHyLnuQNHjGc+y9wbn9rHp9gofz+7nQ" +
        "Y5Yc4RgkqEC+EYT3xRCvt5zn370mp8PUT6gs6gKDF/X49krJVEmV4rgZ0Uu3ATdZ1M/vDeH85PGbd" +
        "9h6F0DcV4JXBKz/rAgMBAAGjZjBkMB8GA1UdIwQYMBaAFC7YqoM2baZgDb8tH+/S+dJ6tAVLMBIGA" +
        "1UdEwEB/wQIMAYBAf8CAQAwDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBQu2KqDNm2mYA2/LR/v0v" +
        "nSerQFSzANBgkqhkiG9w0BAQsFAAOCAgEADwFcaN3iGALRKGJYRGI03NFaHW1Yaf2pgU2843TFmjF" +
        "1igZwqOHcG/v8yzvaalx9xKlUn34uzkaH2K7MJc+W1vCVXJ201Lpq1h1k/Fy1JN7/9oV769t5WJ4X" +
        "9Xda4kKXerdpDFmnY2+wgWR0dGkDM7JuBLkikmLuP0D4b8AVrKkantjYzMCMZMxmlcc89kNln3G+3" +
        "GPmo8zs3Kdpq3e8PbxAr5TPF40F+KxD1UlgzRtgGQGqjAiUwYRp9VOFhCENT/uUZJO7NMbGkF1/TK" +
        "9VOPsWP/c+R1k03t6XUy2Mip7UXQ912qCjr/pazrhpNaA9FotpsiKb8jO+IrUMNVCJvaIBF1bOk+o" +
        "3h/Dyzp2/Q5gd0CqwGeFhQWFTm1gQyg2/5BEVK56K2m2zB4ogAqlRGyXWZ4d2zPHFGP8yAMIyvuez" +
        "h2f+JyisZlVBZE82S+MVSbiJBTpnz0hrsH7+BJK0t6uOrinimchw/PoN66r6aGcdhiqNtmjRbCJcR" +
        "hfdkOp4s+SBw9LyPgccrx/b1DypmvfjKKpaTMUD5F0l+70O+WSnVz6c5Zu0LQZ/LtpvDnfaDTLJZx" +
        "mSb5VxYXwn8E8RatbmhlDROWtJwwLi44xBVooWxlys3Azh/wi+/cJOxh1LIJGf16V8/cjF85u/Mwl" +
        "QKyHiMF+AfJlAnbMHJEmty/A=";
}
