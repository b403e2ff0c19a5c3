using System;
using System.Security.Cryptography;
using Dormetor.Licensing.Client;

namespace Dormetor.UnderCost.Pos
{
    /// <summary>
    /// Licensing constants for the Under-Cost POS extension, with its own licence cache file.
    /// </summary>
    internal static class LicenseConstants
    {
        /// <summary>RSA public key modulus in Base64, used to verify the signed licence responses.</summary>
        public const string PublicKeyModulusBase64 =
            "qB4ND7dRCy8NDd0JtcEScvPC+Zbv/TE58Puumbudscbcu9q2ZZXKgU3snWNaI3MvkrqNsMvog3Otdxt5ac7Jas+nVhli0PIrSryWiiOIW/xydYBH6S14BXhVXdkp5cYPuAqKX46ObpfmK0gKigNUH4hHPP0uHt0CKAFjYU8DbUHl3h410rcuHWSnpW5cyig/OtYbNxHdGc9WTIo7F7Lxijv4j+bLLApKKodczxeln8e5hR8cC27lHGtDeJdrkkgR7NhuYaaON1ct2M3sFy17YzBA/5WChvWCP0kJesbc+7/D+arRzYAgwKe+m0Wj8p1jwjzBIycA3J+VnDBAB+MHPQ==";

        /// <summary>RSA public key exponent (AQAB = 65537) in Base64.</summary>
        public const string PublicKeyExponentBase64 = "AQAB";

        /// <summary>Base URL of the licence server.</summary>
        public const string LicenseServerBaseUrl = "https://license.vendor.example";

        /// <summary>Component token identifying this extension to the licence server.</summary>
        public const string ComponentName = "UnderCost";

        /// <summary>
        /// Version of this extension assembly, taken from its own build metadata.
        /// </summary>
        public static string ExtensionVersion
            => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>Builds the licence gate using the embedded public key and server default URLs.</summary>
        public static LicenseGate CreateGate()
        {
            // The key holds only a modulus and exponent, so this RSA instance can verify signatures
            // but never sign.
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
                Exponent = Convert.FromBase64String(PublicKeyExponentBase64)
            });

            // The cache is keyed by the component token, so this extension's cached licence stays
            // apart from other components using the same client library.
            return new LicenseGate(
                rsa,
                new LicenseVerificationClient(LicenseServerBaseUrl),
                LicenseCache.ForComponent(ComponentName));
        }
    }
}
