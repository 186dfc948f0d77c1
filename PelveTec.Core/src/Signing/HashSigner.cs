/*
 * Produces RSA PKCS#1 v1.5 signatures over SHA-256 with a certificate's private key.
 * CryptographicException failures become one of two exception types that JobProcessor handles
 * differently: user cancellation and any other failure. If SignData throws for a key held in an
 * RSACryptoServiceProvider of provider type 1, the signature is retried with the same key
 * container reopened in provider type 24.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelveTec.Core.Signing
{
    /// <summary>
    /// Thrown only for the two codes checked by IsCancel; JobProcessor reports it as a user
    /// cancellation.
    /// </summary>
    public sealed class SigningCancelledException : Exception
    {
        public SigningCancelledException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Covers a certificate without an RSA private key and every other cryptographic failure.
    /// </summary>
    public sealed class SigningFailedException : Exception
    {
        public SigningFailedException(string message, Exception inner) : base(message, inner) { }
    }

    public static class HashSigner
    {
        private const int ErrorCancelled = unchecked((int)0x800704C7);   // HRESULT_FROM_WIN32(ERROR_CANCELLED)
        private const int NteUserCancelled = unchecked((int)0x80090036); // NTE_USER_CANCELLED: anulowano w oknie PIN

        /// <summary>
        /// Podpisuje dane (SHA-256, dopełnienie PKCS#1 v1.5) kluczem prywatnym certyfikatu.
        /// </summary>
        public static byte[] SignSha256Pkcs1(X509Certificate2 cert, byte[] data)
        {
            try
            {
                // A missing RSA private key throws SigningFailedException directly. It is not a
                // CryptographicException, so it passes the catch clauses below unchanged.
                using var rsa = cert.GetRSAPrivateKey()
                    ?? throw new SigningFailedException(
                        "Certyfikat nie ma klucza RSA do podpisu", new InvalidOperationException());

                try
                {
                    // SignData hashes the data itself, so callers pass the raw bytes, not a
                    // digest.
                    return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException) when (
                    rsa is RSACryptoServiceProvider csp && NeedsAesProvider(csp))
                {
                    // Klucz w dostawcy typu 1 (PROV_RSA_FULL) — ponawiamy podpis
                    // przez ten sam kontener otwarty w dostawcy PROV_RSA_AES.
                    return SignWithAesProvider(csp, data);
                }
            }
            catch (CryptographicException ex) when (IsCancel(ex))
            {
                // Also catches a cancellation raised during the retry, since that runs inside this
                // outer try.
                throw new SigningCancelledException("Podpis anulowano w oknie PIN", ex);
            }
            catch (CryptographicException ex)
            {
                // Appends the provider's own message so the user sees its reason.
                throw new SigningFailedException(
                    "Nie udało się podpisać (zły PIN, karta wyjęta albo certyfikat niedostępny): " + ex.Message, ex);
            }
        }

        private static bool IsCancel(CryptographicException ex)
        {
            var code = ex.HResult;
            return code == ErrorCancelled || code == NteUserCancelled;
        }

        private static bool NeedsAesProvider(RSACryptoServiceProvider csp)
        {
            // If the container info cannot be read, the retry is skipped and the original error
            // propagates.
            try { return csp.CspKeyContainerInfo.ProviderType == 1; }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// Otwiera istniejący kontener klucza w dostawcy PROV_RSA_AES (typ 24)
        /// i podpisuje dane skrótem SHA-256.
        /// </summary>
        private static byte[] SignWithAesProvider(RSACryptoServiceProvider csp, byte[] data)
        {
            var info = csp.CspKeyContainerInfo;
            // Reuses the provider name, container name, key number and machine-store flag so the
            // same stored key is opened. UseExistingKey makes opening fail instead of generating a
            // new key.
            var cp = new CspParameters(24, info.ProviderName, info.KeyContainerName)
            {
                KeyNumber = (int)info.KeyNumber,
                Flags = CspProviderFlags.UseExistingKey
                      | (info.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : 0)
            };

            using var signing = new RSACryptoServiceProvider(cp);
            // This OID overload signs with PKCS#1 v1.5 padding, the same as the main path.
            return signing.SignData(data, CryptoConfig.MapNameToOID("SHA256")!);
        }
    }
}
