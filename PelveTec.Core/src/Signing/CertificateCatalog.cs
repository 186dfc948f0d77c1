/*
 * Lists the signing certificates the user can choose from. FromUserStore copies the current user's
 * personal store into From, which keeps certificates that are within their validity period and
 * have a private key and an RSA public key. If a certificate carries a key usage extension, it
 * must also allow non-repudiation or digital signature. The result puts non-repudiation
 * certificates first and, within each group, the latest expiry first, and CertificateChoice adds
 * display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelveTec.Core.Signing
{
    /// <summary>Certyfikat do podpisu + czytelny opis do okna wyboru.</summary>
    public sealed class CertificateChoice
    {
        public X509Certificate2 Certificate { get; }
        public string CommonName { get; }
        public string IssuerName { get; }
        public DateTime NotAfter => Certificate.NotAfter;
        public string Thumbprint => Certificate.Thumbprint ?? "";
        public bool IsNonRepudiation { get; }

        public CertificateChoice(X509Certificate2 cert, bool nonRepudiation)
        {
            Certificate = cert;
            // Falls back to the full subject or issuer name when no simple name is returned.
            CommonName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
            IssuerName = cert.GetNameInfo(X509NameType.SimpleName, true) ?? cert.Issuer;
            IsNonRepudiation = nonRepudiation;
        }

        /// <summary>
        /// Display text for the choice list, with the expiry printed as year-month-day.
        /// </summary>
        public override string ToString() => $"{CommonName} ({IssuerName}, ważny do {NotAfter:yyyy-MM-dd})";
    }

    public static class CertificateCatalog
    {
        /// <summary>
        /// Ważne certyfikaty z Magazynu bieżącego użytkownika z prywatnym kluczem RSA.
        /// </summary>
        public static IReadOnlyList<CertificateChoice> FromUserStore(DateTime? now = null)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly does not create the store if it is missing.
            store.Open(OpenFlags.OpenExistingOnly);
            var all = new List<X509Certificate2>();
            foreach (var c in store.Certificates) all.Add(c);
            return From(all, now);
        }

        public static IReadOnlyList<CertificateChoice> From(IEnumerable<X509Certificate2> certificates, DateTime? now = null)
        {
            // Local time, because X509Certificate2 reports NotBefore and NotAfter in local time.
            var at = now ?? DateTime.Now;
            var list = new List<CertificateChoice>();
            foreach (var c in certificates)
            {
                // Both bounds are inclusive, so a certificate expiring exactly at the given time
                // is still listed.
                if (c.NotBefore > at || c.NotAfter < at) continue;
                if (!HasRsaPrivateKey(c)) continue;

                // Preferujemy certyfikat do podpisu zobowiązań (nonRepudiation).
                var usage = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                // A certificate without a key usage extension is kept as unrestricted, but it
                // ranks as not non-repudiation.
                var nonRepudiation = usage != null && (usage.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0;
                var digitalSignature = usage != null && (usage.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0;
                // Certyfikaty bez żadnego z użyć podpisowych nie nadają się do podpisu.
                if (usage != null && !nonRepudiation && !digitalSignature) continue;

                list.Add(new CertificateChoice(c, nonRepudiation));
            }
            // Non-repudiation first, then later NotAfter first: a non-repudiation certificate
            // expiring next year comes before a digital-signature-only one valid for five years.
            return list.OrderByDescending(c => c.IsNonRepudiation).ThenByDescending(c => c.NotAfter).ToList();
        }

        private static bool HasRsaPrivateKey(X509Certificate2 cert)
        {
            try
            {
                // Only the HasPrivateKey flag and the public key are read; the private key is
                // first opened when signing.
                if (!cert.HasPrivateKey) return false;
                using var rsa = cert.GetRSAPublicKey();
                return rsa != null;
            }
            catch (CryptographicException)
            {
                // Unreadable key data excludes that certificate instead of failing the whole list.
                return false;
            }
        }
    }
}
