/*
 * Checks that a version manifest was signed with the expected ECDSA P-256 key, and hashes
 * downloaded files so they can be compared with the manifest's sha256. VerifyManifest turns the
 * manifest into its canonical signed string, encodes it as UTF-8 and passes it to Verify. It uses
 * the built-in key or, in preview builds, a key taken from the environment. The hex output is
 * lowercase, which matches how Parse stores Sha256 and what the manifest hash rule expects.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ClearDesk
{
    /// <summary>清单签名校验，以及下载完成后对 zip 算哈希，核对是不是就是清单上写的那个。</summary>
    internal static class UpdateCrypto
    {
        /// <summary>内置的版本清单公钥。</summary>
        internal const string ProductionPublicKey =
            "RUNTMSAAAABM7tuR0WUUI+/B2R/V3/kCEm/rLcabmF3gByC0rWLjvLthn7PQSJCT8jRBzc0ywEPvu4+tV7PW6X2/qIvVBIEh";

        internal static string PublicKey
        {
            get
            {
                // 预览包能用环境变量换一把自测钥；正式包只用内置的那把。
                if (Program.Preview)
                {
                    string key = Environment.GetEnvironmentVariable("CLEARDESK_UPDATE_PUBKEY");
                    // A blank variable falls through to the built-in key, and surrounding
                    // whitespace is trimmed before use.
                    if (!string.IsNullOrWhiteSpace(key)) return key.Trim();
                }
                return ProductionPublicKey;
            }
        }

        /// <summary>校 ECDSA-P256 签名。signatureBase64 是 P1363（固定 64 字节）格式，
        /// publicKeyBase64 是 base64 的 ECCPublicBlob。</summary>
        internal static bool Verify(byte[] payload, string signatureBase64, string publicKeyBase64)
        {
            if (payload == null) return false;
            if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyBase64)) return false;
            try
            {
                byte[] sig = Convert.FromBase64String(signatureBase64.Trim());
                // P1363 for P-256 is r and s at 32 bytes each, so any other length is rejected
                // before the key is imported.
                if (sig.Length != 64) return false;
                byte[] keyBlob = Convert.FromBase64String(publicKeyBase64.Trim());
                // Any exception from bad base64, a malformed key blob or verification lands in the
                // catch and counts as a failed check.
                using (CngKey key = CngKey.Import(keyBlob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                    return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256);
            }
            catch
            {
                // 格式不对就当验不过。
                return false;
            }
        }

        /// <summary>用清单里的签名核对签名字段拼成的那条串。</summary>
        internal static bool VerifyManifest(UpdateManifest m, string publicKey = null)
        {
            // The payload must be rebuilt byte for byte as the publisher built it; any change in
            // field order or formatting makes every signature fail.
            return Verify(
                Encoding.UTF8.GetBytes(m.SignedPayload()),
                m.Signature,
                publicKey ?? PublicKey);
        }

        internal static string Sha256Hex(string path)
        {
            // The file is opened read-only with FileShare.Read and a 64 KB buffer, so other
            // readers are not blocked while it streams through the hash.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read, 64 * 1024))
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        internal static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(data));
        }

        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so a SHA-256 digest gives 64 characters, the form
            // HashRule accepts.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
