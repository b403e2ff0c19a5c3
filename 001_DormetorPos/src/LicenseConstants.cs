using System;
using System.Reflection;
using System.Security.Cryptography;
using Dormetor.Licensing.Client;

namespace Dormetor.Pos
{
    /// <summary>
    /// Central constants for the license gate in the POS extension.
    ///
    /// <para>Only the public half of the RSA signing keypair is embedded here, which is
    /// what makes the verification offline-secure.</para>
    /// </summary>
    internal static class LicenseConstants
    {
        /// <summary>
        /// Base64 big-endian bytes of the RSA modulus; must pair with the exponent below to form
        /// the verification key.
        /// </summary>
        public const string PublicKeyModulusBase64 =
            "qB4ND7dRCy8NDd0JtcEScvPC+Zbv/TE58Puumbudscbcu9q2ZZXKgU3snWNaI3MvkrqNsMvog3Otdxt5ac7Jas+nVhli0PIrSryWiiOIW/xydYBH6S14BXhVXdkp5cYPuAqKX46ObpfmK0gKigNUH4hHPP0uHt0CKAFjYU8DbUHl3h410rcuHWSnpW5cyig/OtYbNxHdGc9WTIo7F7Lxijv4j+bLLApKKodczxeln8e5hR8cC27lHGtDeJdrkkgR7NhuYaaON1ct2M3sFy17YzBA/5WChvWCP0kJesbc+7/D+arRzYAgwKe+m0Wj8p1jwjzBIycA3J+VnDBAB+MHPQ==";

        /// <summary>
        /// "AQAB" is the bytes 01 00 01, the exponent 65537.
        /// </summary>
        public const string PublicKeyExponentBase64 = "AQAB";

        public const string LicenseServerBaseUrl = "https://license.vendor.example";

        public const string ComponentName = "Pos";

        /// <summary>
        /// Version of this extension DLL — reads off the executing assembly so the
        /// license server sees the precise build number rather than a hardcoded string.
        /// Format is "0.4.0" (3-part, no build/revision).
        /// </summary>
        public static string ExtensionVersion
        {
            // Evaluated on every access rather than cached.
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var ver = assembly.GetName().Version;
                return ver?.ToString(3) ?? "0.0.0";
            }
        }

        /// <summary>
        /// Builds a <see cref="LicenseGate"/> wired to the embedded public key, the
        /// license server base URL, and a license cache scoped to the Pos component.
        /// </summary>
        public static LicenseGate CreateGate()
        {
            // The RSA object is handed to the gate and not disposed here, so the gate holds it for
            // its own lifetime.
            var rsa = RSA.Create();
            // Only modulus and exponent are imported, so this key can verify signatures but cannot
            // sign.
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
                Exponent = Convert.FromBase64String(PublicKeyExponentBase64),
            });

            var client = new LicenseVerificationClient(LicenseServerBaseUrl);
            // The cache is keyed by ComponentName, so changing that constant points at a different
            // cached license.
            var cache = LicenseCache.ForComponent(ComponentName);
            return new LicenseGate(rsa, client, cache);
        }
    }
}
