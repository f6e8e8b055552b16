/*
 * Tests DesktopCertificate.EnsureTrusted, which offers to add the bundled CA to the current user's
 * root store. A marker file named by the certificate's SHA-256 records the last answer. The steps
 * must run in this order, since the accepted offer leaves the certificate trusted for the later
 * calls.
 */
using System.Security.Cryptography.X509Certificates;
using IPAM.Desktop;

public class CertificateTests
{
    /// <summary>
    /// For example, a hash "ab…" gives Root/ca-offered-ab….txt; this name ties the answer to one
    /// exact certificate.
    /// </summary>
    static string Marker => Path.Combine(DesktopInstaller.Root, "ca-offered-" + BundledCertificate.Sha256 + ".txt");

    static bool Trusted()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Compares thumbprints, so any store entry with the bundled certificate's bytes counts,
        // whoever added it.
        return store.Certificates.Cast<X509Certificate2>().Any(certificate => certificate.Thumbprint == new X509Certificate2(Convert.FromBase64String(BundledCertificate.Base64)).Thumbprint);
    }

    [Fact]
    public void TheOfferIsMadeOnceAutomaticallyAndAgainOnRequestUntilTrusted()
    {
        Directory.CreateDirectory(DesktopInstaller.Root);
        File.WriteAllText(Marker, "Declined");
        // With "Declined" recorded, an automatic call (false) opens no message box.
        Assert.Empty(Ui.Run(async () => DesktopCertificate.EnsureTrusted(false)));

        // An explicit request asks again; Yes accepts, and the marker turns to "Accepted".
        var offer = Assert.Single(Ui.Run(async () => DesktopCertificate.EnsureTrusted(true), DialogResult.Yes));
        Assert.Contains(BundledCertificate.Sha256, offer);
        Assert.True(Trusted());
        Assert.Equal("Accepted", File.ReadAllText(Marker));

        File.Delete(Marker);
        // Even with no marker, the automatic call stays silent once the certificate is trusted.
        Assert.Empty(Ui.Run(async () => DesktopCertificate.EnsureTrusted(false)));
        Assert.Equal(["The bundled server CA is already trusted for this Windows account."], Ui.Run(async () => DesktopCertificate.EnsureTrusted(true)));
    }
}
