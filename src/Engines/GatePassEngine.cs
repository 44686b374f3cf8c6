/*
 * The cryptography behind gate passes and parcel codes. OTPs are six random digits, stored only as
 * an HMAC keyed by the society's secret and bound to the record id. A pass's QR token carries the
 * pass id, flat, validity window and use limit, signed with the society's ECDSA P-256 key, so a
 * gate device holding only the public key can check it. Parcel codes are also kept encrypted with
 * a key derived from the same secret, so that those allowed can be shown the code again.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ApartmentSecurityPlugin.Engines
{
    /// <summary>
    /// Outcome of a QR token check. PassId is filled whenever the signature holds, even when the
    /// pass is refused for its window, use count or revocation.
    /// </summary>
    public class QrTokenVerification
    {
        public bool IsValid { get; set; }
        public string Reason { get; set; }
        public string PassId { get; set; }
    }

    public static class GatePassEngine
    {
        /// <summary>
        /// Separates the AES key from the HMAC use of the same secret.
        /// </summary>
        private static readonly byte[] OtpEncryptionInfo = Encoding.UTF8.GetBytes("apartment-otp-encryption");

        /// <summary>
        /// Six digits from the cryptographic generator; leading zeros are kept, e.g. "004217".
        /// </summary>
        public static string GenerateNumericOtp()
        {
            return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// HMAC-SHA256 over the record id and the code, so the same code on another pass or parcel
        /// hashes differently. Returned as Base64.
        /// </summary>
        public static string HashOtp(string id, string otp, string secretBase64)
        {
            using (var hmac = new HMACSHA256(Convert.FromBase64String(secretBase64 ?? string.Empty)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes((id ?? string.Empty) + ":" + (otp ?? string.Empty))));
            }
        }

        /// <summary>
        /// Recomputes the hash and compares in fixed time. A blank code or hash, or an unreadable
        /// secret or hash, is false rather than an exception.
        /// </summary>
        public static bool VerifyOtpHash(string id, string otp, string storedHash, string secretBase64)
        {
            if (string.IsNullOrWhiteSpace(otp) || string.IsNullOrWhiteSpace(storedHash)) return false;
            try
            {
                byte[] expected = Convert.FromBase64String(storedHash);
                byte[] actual = Convert.FromBase64String(HashOtp(id, otp.Trim(), secretBase64));
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds "payload.signature", both base64url so the token survives a URL. The payload is
        /// JSON with the pass id, head id, window as Unix seconds and max uses; the signature is
        /// ECDSA P-256 / SHA-256 over the payload text.
        /// </summary>
        public static string BuildSignedQrToken(string passId, long headId, DateTimeOffset validFrom, DateTimeOffset validUntil, int maxUses, string privateKeyBase64, string publicKeyBase64)
        {
            var payload = new QrPayload
            {
                PassId = passId,
                HeadId = headId,
                ValidFrom = validFrom.ToUnixTimeSeconds(),
                ValidUntil = validUntil.ToUnixTimeSeconds(),
                MaxUses = maxUses
            };
            string payloadPart = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            using (var ec = ImportKey(publicKeyBase64, privateKeyBase64))
            {
                byte[] signature = ec.SignData(Encoding.ASCII.GetBytes(payloadPart), HashAlgorithmName.SHA256);
                return payloadPart + "." + Base64Url.EncodeToString(signature);
            }
        }

        /// <summary>
        /// Checks, in order: the token's form and signature, the validity window against now, the
        /// revocation flag, then usedCount against the token's max uses.
        /// </summary>
        public static QrTokenVerification VerifyQrToken(string token, string publicKeyBase64, DateTimeOffset now, int usedCount, bool isRevoked)
        {
            QrPayload payload;
            try
            {
                string[] parts = (token ?? string.Empty).Trim().Split('.');
                if (parts.Length != 2) return Refused("Malformed QR token.");
                // The decoder also refuses text whose unused trailing bits are set, so any changed
                // character of the signature fails here or in the check below.
                byte[] signature = Base64Url.DecodeFromChars(parts[1]);
                using (var ec = ImportKey(publicKeyBase64, null))
                {
                    if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
                        return Refused("Invalid QR signature.");
                }
                payload = JsonConvert.DeserializeObject<QrPayload>(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0])));
                if (payload == null || string.IsNullOrWhiteSpace(payload.PassId)) return Refused("Malformed QR token.");
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is JsonException || ex is ArgumentException)
            {
                return Refused("Malformed QR token.");
            }

            var result = new QrTokenVerification { PassId = payload.PassId, Reason = "OK" };
            long nowSeconds = now.ToUnixTimeSeconds();
            if (nowSeconds < payload.ValidFrom) result.Reason = "Pass is not valid yet.";
            else if (nowSeconds > payload.ValidUntil) result.Reason = "Pass has expired.";
            else if (isRevoked) result.Reason = "Pass has been revoked.";
            else if (usedCount >= payload.MaxUses) result.Reason = "Pass has already been used.";
            else result.IsValid = true;
            return result;
        }

        /// <summary>
        /// AES-GCM with a random 12-byte nonce; the text is Base64 of nonce, tag and cipher text.
        /// </summary>
        public static string EncryptOtp(string otp, string secretBase64)
        {
            byte[] plain = Encoding.UTF8.GetBytes(otp ?? string.Empty);
            byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
            byte[] cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveEncryptionKey(secretBase64), tag.Length))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }
            byte[] packed = new byte[nonce.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(nonce, 0, packed, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, packed, nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, packed, nonce.Length + tag.Length, cipher.Length);
            return Convert.ToBase64String(packed);
        }

        /// <summary>
        /// Reverses EncryptOtp. A blank, truncated, tampered or wrongly keyed value gives null.
        /// </summary>
        public static string DecryptOtp(string encrypted, string secretBase64)
        {
            if (string.IsNullOrWhiteSpace(encrypted)) return null;
            try
            {
                byte[] packed = Convert.FromBase64String(encrypted);
                int nonceSize = AesGcm.NonceByteSizes.MaxSize;
                int tagSize = AesGcm.TagByteSizes.MaxSize;
                if (packed.Length < nonceSize + tagSize) return null;
                byte[] plain = new byte[packed.Length - nonceSize - tagSize];
                using (var aes = new AesGcm(DeriveEncryptionKey(secretBase64), tagSize))
                {
                    aes.Decrypt(packed.AsSpan(0, nonceSize), packed.AsSpan(nonceSize + tagSize), packed.AsSpan(nonceSize, tagSize), plain);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// A 32-byte AES key drawn from the OTP secret with HKDF, never the secret itself.
        /// </summary>
        private static byte[] DeriveEncryptionKey(string secretBase64)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Convert.FromBase64String(secretBase64 ?? string.Empty), 32, null, OtpEncryptionInfo);
        }

        /// <summary>
        /// Reads keys in the form ApartmentConfigService writes: the public key as 0x04, X, Y (65
        /// bytes) and the private key as the 32-byte scalar D, left out when only verifying.
        /// </summary>
        private static ECDsa ImportKey(string publicKeyBase64, string privateKeyBase64)
        {
            byte[] pub = Convert.FromBase64String(publicKeyBase64 ?? string.Empty);
            if (pub.Length != 65 || pub[0] != 0x04) throw new CryptographicException("Public key is not an uncompressed P-256 point.");
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = pub.AsSpan(1, 32).ToArray(), Y = pub.AsSpan(33, 32).ToArray() },
                D = privateKeyBase64 == null ? null : Convert.FromBase64String(privateKeyBase64)
            };
            return ECDsa.Create(parameters);
        }

        /// <summary>An invalid result with no pass id, for tokens whose signature does not hold.</summary>
        private static QrTokenVerification Refused(string reason)
        {
            return new QrTokenVerification { IsValid = false, Reason = reason };
        }

        /// <summary>
        /// The signed token body; short JSON names keep the QR code small.
        /// </summary>
        private class QrPayload
        {
            [JsonProperty("pid")] public string PassId { get; set; }
            [JsonProperty("hid")] public long HeadId { get; set; }
            [JsonProperty("nbf")] public long ValidFrom { get; set; }
            [JsonProperty("exp")] public long ValidUntil { get; set; }
            [JsonProperty("max")] public int MaxUses { get; set; }
        }
    }
}
