// Stand-in for the vendor's licensing client (Dormetor.Licensing): this device's id, as the
// activation windows show it. Not the vendor's fingerprint: a hash of the machine name.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dormetor.Licensing;

public static class HardwareFingerprint
{
    public static byte[] Compute()
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
    }
}

public static class DeviceIdFormatter
{
    /// <summary>The first 16 bytes as hex in groups of four, e.g. "1A2B-3C4D-…".</summary>
    public static string Format(byte[] fingerprint)
    {
        return string.Join("-", Convert.ToHexString(fingerprint, 0, Math.Min(16, fingerprint.Length))
            .Chunk(4).Select(group => new string(group)));
    }
}
