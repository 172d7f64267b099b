using System;
using System.Linq;
using System.Text;
using System.Numerics;
using System.Collections.Generic;
using System.Security.Cryptography;
using Crestron.SimplSharp;

/// <summary>
/// The driver licence: the public key that checks it, the MAC address a
/// key must be issued for, and the code that decides whether a key is
/// valid.
///
/// The key is an RSA signature (PKCS#1 v1.5, SHA-256) over the prefixed
/// MAC address of the processor it is issued for, written in base32.
/// The driver checks the signature against the public key below and the
/// processor's built-in Ethernet MAC address.
/// </summary>
public static class License
{
    // Prefix of the signed message, so a signature made for this driver
    // cannot be used anywhere else.
    private const string MessagePrefix = "AVS-HA1|";

    // The RSA public key that picks valid keys from invalid ones:
    // a modulus and a public exponent.
    private const string ModulusHex =
        "c935fe0aefdb2e0e543a4a8662f69a1b29d3dbe170c6668fb061a800dc8bf57d8de73285337e340cce8e6a75d93c76af"
      + "6c5585b6262a9c7db3e269b942dee226f9f484003bdcf24249763d4c341a3c220c1ade37e7d60544184fdf07127a948b"
      + "74fa2bcf85292e736d37bb42db81b9f7c994994220cb9aa46f424eaa479ee3b5";
    /// <summary>
    /// Verify raises the signature to this exponent modulo the modulus; a different value makes
    /// every issued key fail.
    /// </summary>
    private const int Exponent = 65537;

    // The test MAC address and the key issued for it, used by SelfTest.
    private const string TestMac = "00:00:00:00:00:00";
    /// <summary>
    /// Base32 of a signature exactly as long as the modulus; Verify rejects any other length before
    /// doing any arithmetic.
    /// </summary>
    private const string TestLicense =
        "KH5EG6XDIZIBKP2RV5DPDUOTEZ5BRUCM5TR3PRUBTJBZZKVQ5VTNCNJY34SCMVQAY4L3IAGDJLZFA74HFKC3JOXFYKK7TPZM"
      + "4G4ZBDRKHP77WT7BG23ZOKSHV3EZ7SBR5XCFJ6FVFWGJASXUSYTE6XX2S6EZ3M3HKV4QKR64DFGFN6SRA3M2NLJYMO7RJFLE"
      + "MLRIOR7URJSEI";

    // DER prefix of the DigestInfo structure of an SHA-256 digest
    // (RFC 8017, chapter 9.2).
    private static readonly byte[] Sha256Prefix =
    {
        0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
        0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
    };

    /// <summary>
    /// The MAC address of the processor's built-in Ethernet interface:
    /// the address the key must be issued for. Empty when the
    /// processor cannot be asked.
    /// </summary>
    public static string ProcessorMac()
    {
        try
        {
            // Interface 0 is the built-in port. The returned text is signed as it stands, so a key
            // only matches when the processor reports its MAC address in the same form the key was
            // issued for.
            return CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? "";
        }
        catch (Exception ex)
        {
            Log.Error("Can't read the processor's MAC address for the license: " + ex.Message);
            // An empty MAC address makes IsValid return false, so a failed read leaves the driver
            // unlicensed rather than throwing.
            return "";
        }
    }

    /// <summary>
    /// Checks the licence round trip against the test MAC address: the
    /// bundled test key must pass and the same key must not pass for
    /// another address.
    /// </summary>
    public static bool SelfTest()
    {
        // The second check proves the signature is bound to the address: a verifier that accepted
        // any well-formed key would pass the first half and fail here.
        return IsValid(TestLicense, TestMac)
            && !IsValid(TestLicense, "00:00:00:00:00:01");
    }

    /// <summary>
    /// False for a null or empty key or address, for a character outside the base32 alphabet, and
    /// for any exception while checking; it never throws.
    /// </summary>
    public static bool IsValid(string key, string mac)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(mac))
            return false;

        try
        {
            // Normalize first, so that dashes, spaces and lower case in a typed key still decode.
            byte[] signature = Base32Decode(Normalize(key));
            return signature != null && Verify(Encoding.UTF8.GetBytes(MessagePrefix + mac), signature);
        }
        catch (Exception ex)
        {
            Log.Error("Checking the license FAILED: " + ex.Message);
            return false;
        }
    }

    // RSASSA-PKCS1-v1_5 with SHA-256 (RFC 8017, chapter 8.2.2): the
    // signature raised to the exponent must equal the padded digest.
    // System.Numerics.BigInteger does the modular exponentiation.
    private static bool Verify(byte[] message, byte[] signature)
    {
        BigInteger modulus = FromBigEndian(HexBytes(ModulusHex));
        // Two hex digits per byte, so the signature and the padded block are both exactly the
        // modulus length.
        int size = ModulusHex.Length / 2;  // bytes
        if (signature.Length != size)
            return false;

        BigInteger encoded = FromBigEndian(signature);
        // A value at or above the modulus is not a valid RSA signature (RFC 8017, 8.2.2), so it
        // fails before ModPow.
        if (encoded >= modulus)
            return false;

        byte[] padded = ToBigEndian(BigInteger.ModPow(encoded, Exponent, modulus), size);
        if (padded == null)
            return false;

        // EMSA-PKCS1-v1_5: 0x00 0x01 then 0xFF until the DigestInfo.
        byte[] digest;
        using (var sha = SHA256.Create())
        {
            digest = sha.ComputeHash(message);
        }

        // Worked example with a 128-byte modulus: 2 lead bytes, 90 of 0xFF, one 0x00 separator,
        // the 19-byte DigestInfo and the 32-byte digest.
        byte[] expected = new byte[size];
        expected[0] = 0x00;
        expected[1] = 0x01;
        int numberOfFFs = size - Sha256Prefix.Length - digest.Length - 3;
        for (int i = 0; i < numberOfFFs; i++)
            expected[2 + i] = 0xFF;
        expected[2 + numberOfFFs] = 0x00;
        // The DigestInfo ends where the digest begins, right after the 0x00 separator.
        Buffer.BlockCopy(Sha256Prefix, 0, expected, size - Sha256Prefix.Length - digest.Length,
            Sha256Prefix.Length);
        Buffer.BlockCopy(digest, 0, expected, size - digest.Length, digest.Length);

        // Constant-time comparison.
        int difference = 0;
        // Every byte is visited whatever the mismatch, so how long the check takes does not reveal
        // where the first difference lies.
        for (int i = 0; i < size; i++)
            difference |= padded[i] ^ expected[i];
        return difference == 0;
    }

    // Dashes and white space are allowed in the key, the capitals don't
    // matter.
    private static string Normalize(string key)
    {
        var text = new StringBuilder();
        foreach (char c in key)
        {
            // Dashes and white space are skipped as if absent, so a key split into groups or
            // wrapped over lines reads the same.
            if (c == '-' || char.IsWhiteSpace(c))
                continue;
            text.Append(char.ToUpperInvariant(c));
        }
        return text.ToString();
    }

    // RFC 4648 base32 without padding into bytes.
    // null for an illegal character.
    private static byte[] Base32Decode(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var output = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text)
        {
            int value = alphabet.IndexOf(c);
            if (value < 0)
                return null;
            // Only the low 16 bits are kept. At most 12 unread bits are ever pending (7 left over
            // plus 5 new), so nothing needed is lost.
            buffer = ((buffer << 5) | value) & 0xFFFF;
            bits += 5;
            if (bits >= 8)
            {
                // Trailing bits that never make up a full byte are dropped, as base32 without
                // padding requires.
                output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return output.ToArray();
    }

    private static byte[] HexBytes(string hex)
    {
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    private static BigInteger FromBigEndian(byte[] bigEndian)
    {
        // The extra trailing zero byte keeps the top bit clear, so BigInteger reads the bytes as
        // positive rather than as two's complement.
        var little = new byte[bigEndian.Length + 1];
        for (int i = 0; i < bigEndian.Length; i++)
            little[i] = bigEndian[bigEndian.Length - 1 - i];
        return new BigInteger(little);
    }

    // Fixed-length big-endian bytes, null when the number does not fit.
    private static byte[] ToBigEndian(BigInteger value, int length)
    {
        // Signed little-endian bytes; trailing zero bytes are dropped
        // before the length check.
        byte[] little = value.ToByteArray();
        int significant = little.Length;
        // ToByteArray can add a zero sign byte; dropping zeros keeps a value that fills all of
        // length bytes from being rejected.
        while (significant > 0 && little[significant - 1] == 0)
            significant--;
        if (significant > length)
            return null;

        // Leading positions stay zero, which restores the 0x00 that starts every padded block.
        var bigEndian = new byte[length];
        for (int i = 0; i < significant; i++)
            bigEndian[length - 1 - i] = little[i];
        return bigEndian;
    }
}
