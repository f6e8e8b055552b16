/*
 * Offers to add a CA certificate embedded in the build to the current user's trusted root store,
 * once it passes fingerprint, validity, no-private-key and CA-flag checks. Automatic calls ask
 * once per fingerprint and remember the answer in a marker file. Manual calls ask again and report
 * every outcome. Any failure ends in a warning box, not an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IPAM.Desktop
{
internal static class DesktopCertificate
{
    internal static void EnsureTrusted(bool manual = false)
    {
        // Nothing is built in, and only a manual call says so.
        if (BundledCertificate.Base64.Length == 0)
        {
            if (manual) MessageBox.Show("This build does not include an internal CA certificate.", "Zaltazo Mellevia");
            return;
        }
        try
        {
            using var certificate = new X509Certificate2(Convert.FromBase64String(BundledCertificate.Base64));
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData));
            // ToHexString gives uppercase hex, so the bundled fingerprint must match in that case;
            // the validity dates are compared in UTC.
            if (fingerprint != BundledCertificate.Sha256 || certificate.HasPrivateKey || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow || !certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority))
                throw new InvalidOperationException("The bundled CA certificate is invalid or expired.");

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Cast<X509Certificate2>().Any(c => c.RawData.AsSpan().SequenceEqual(certificate.RawData)))
            {
                if (manual) MessageBox.Show("The bundled server CA is already trusted for this Windows account.", "Zaltazo Mellevia");
                return;
            }

            Directory.CreateDirectory(DesktopInstaller.Root);
            var offerPath = Path.Combine(DesktopInstaller.Root, "ca-offered-" + fingerprint + ".txt");
            // Because the marker name holds the fingerprint, a new bundled certificate is offered
            // again.
            if (!manual && File.Exists(offerPath)) return;
            // Button2 makes No the default, so pressing Enter leaves trust unchanged.
            if (MessageBox.Show($"Install this server's internal CA for your Windows account?\n\nServer: https://203.0.113.16\nIssuer: {certificate.GetNameInfo(X509NameType.SimpleName, false)}\n\nSHA-256 fingerprint:\n{fingerprint}\n\nTrust this CA only if you recognise your organisation and server. This allows certificates issued by this CA to be trusted by Windows, browsers and this app. No administrator access is needed.\n\nChoose No to leave certificate trust unchanged.", "Trust server certificate · Zaltazo Mellevia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                File.WriteAllText(offerPath, "Declined");
                return;
            }

            store.Add(certificate);
            // The marker is written only after Add succeeds, so a failed Add leaves no marker and
            // the next automatic call asks again.
            File.WriteAllText(offerPath, "Accepted");
        }
        catch (Exception ex)
        {
            MessageBox.Show("The server CA was not installed: " + ex.Message + "\nYou can retry from Application → Trust server certificate.", "Zaltazo Mellevia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
}
