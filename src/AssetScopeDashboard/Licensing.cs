/*
 * Checks a license key made of a base64 payload, a dot and a base64 signature. It verifies an RSA
 * SHA-256 PKCS#1 v1.5 signature over the raw payload bytes with the embedded public key, then
 * parses those bytes as JSON and requires product AssetScope, tier Pro and an unexpired date. Each
 * failure returns false with a message in error; after a failed product, tier or expiry check,
 * payload still holds the parsed record.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AssetScopeDashboard
{
    /// <summary>
    /// Read with default, case-sensitive JSON options, so keys must match these names exactly;
    /// ExpiresUtc is in Unix seconds, and null means the license never expires.
    /// </summary>
    public sealed record LicensePayload(
        string Product,
        string Tier,
        string? BuyerEmail,
        string? BuyerName,
        long IssuedUtc,
        long? ExpiresUtc
    );

    public static class Licensing
    {
        // Public key (SPKI, Base64) - compatible with .NET 8 ImportSubjectPublicKeyInfo()
        private const string PublicKeySpkiBase64 =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtg2W0+CXHmDNfXAykQKyVFAi8i7LHJKOBVUyOPRHDcNN0QAQ2mcAO5eCIewCCvd8ULknBYohkpmBDEEbj7fJmG+uMGEoCjOFHnkD2idpa41TBDZbRkLwES5gtx1ceasUlQlKk1Z3Pj/Pk0qW75Ie6FD4CNSYdrce3DcX5Sp0uyXq2Q7gidJWDXLyXKTn3EDGan0qFKoLNtPM+E18OUeB1CFITw7GJvSLlB0qWBzsk8CKpfI4dPpffQ2PgO1FGleS5cMW/tcImdFAGGonC3qS3Hqsb9O25HV3C2w2EUB5zHI10Jeu/XmnqfQ3ODvZtyTl+s2q+6zPr0vaUx/q7W/G+QIDAQAB";

        public static bool TryValidate(string licenseKey, out LicensePayload? payload, out string error)
        {
            payload = null;
            error = "";

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                error = "Empty license key.";
                return false;
            }

            // Format: payloadBase64.signatureBase64
            var parts = licenseKey.Split('.');
            if (parts.Length != 2)
            {
                error = "Invalid license format.";
                return false;
            }

            byte[] payloadBytes;
            byte[] sigBytes;
            try
            {
                // FromBase64String throws FormatException on malformed input, which the catch
                // turns into an error message.
                payloadBytes = Convert.FromBase64String(parts[0]);
                sigBytes = Convert.FromBase64String(parts[1]);
            }
            catch
            {
                error = "Invalid base64 encoding.";
                return false;
            }

            using var rsa = RSA.Create();
            var pubKey = Convert.FromBase64String(PublicKeySpkiBase64);
            // The discarded out value is the number of key bytes read.
            rsa.ImportSubjectPublicKeyInfo(pubKey, out _);

            // IMPORTANT: sign bytes = UTF8(JSON payload)
            bool ok = rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The signature is checked before any parsing, so only bytes the signature covers are
            // ever read as JSON; VerifyData does the SHA-256 hashing itself.
            if (!ok)
            {
                error = "Signature verification failed.";
                return false;
            }

            // Deserialize payload JSON
            try
            {
                var json = Encoding.UTF8.GetString(payloadBytes);
                // Malformed JSON throws and lands in the catch; a JSON literal null returns null
                // and is caught by the next check.
                payload = JsonSerializer.Deserialize<LicensePayload>(json);
            }
            catch
            {
                error = "Invalid license payload.";
                return false;
            }

            if (payload == null)
            {
                error = "License payload missing.";
                return false;
            }

            // Enforce product/tier
            if (!string.Equals(payload.Product, "AssetScope", StringComparison.OrdinalIgnoreCase))
            {
                error = "License is not for AssetScope.";
                return false;
            }

            // Product and tier are both compared case-insensitively, so "assetscope" and "pro"
            // also pass.
            if (!string.Equals(payload.Tier, "Pro", StringComparison.OrdinalIgnoreCase))
            {
                error = "License tier is not Pro.";
                return false;
            }

            // Expiration: either non-expiring (null) or future seconds timestamp
            if (payload.ExpiresUtc != null)
            {
                // Expiry is strict: with ExpiresUtc 1000, the license still passes when the
                // current time is exactly 1000 and fails at 1001.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (now > payload.ExpiresUtc.Value)
                {
                    error = "License expired.";
                    return false;
                }
            }

            return true;
        }
    }
}
