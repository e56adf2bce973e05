using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace QuaneZa.Services;

/// <summary>
/// The licence state as the start and the About panel show it. Only a valid key and a running
/// trial let the till operate.
/// </summary>
public sealed record LicenseStatus(LicenseState State, int DaysLeft, DateTime? ExpiresUtc, string? Customer, string MachineCode)
{
    public bool IsOperational => State is LicenseState.Licensed or LicenseState.Trial;
}

/// <summary>
/// Where and against what LicenseService checks: the machine, the signing key, the clock, the
/// trial length and the places its records are kept. Tests give their own folders and clock.
/// </summary>
public sealed class LicenseOptions
{
    public string MachineId { get; init; } = string.Empty;
    public string? PublicKeyBase64 { get; init; }
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    /// <summary>How far the clock may stand behind the latest recorded time before it counts as set back.</summary>
    public TimeSpan ClockTolerance { get; init; } = TimeSpan.FromHours(1);
    public int TrialDays { get; init; } = 30;
    /// <summary>The earliest time the program's own data proves it was in use, or null.</summary>
    public Func<DateTime?> EarliestEvidenceUtc { get; init; } = () => null;
    public string? PrimaryFolder { get; init; }
    public string? SecondaryFolder { get; init; }
    /// <summary>A subkey of HKEY_CURRENT_USER, or null for no registry copy.</summary>
    public string? RegistrySubKey { get; init; }
}

/// <summary>
/// The project's key format: base64url(payload) "." base64url(signature), where the payload is the
/// UTF-8 text "QZ1|machine hash in hex|expiry yyyyMMdd or empty|customer", signed with ECDSA P-256
/// over SHA-256. The machine code the user copies carries the whole machine hash, so a key can be
/// bound to it.
/// </summary>
public static class LicenseCodec
{
    private const string PayloadVersion = "QZ1";

    public static byte[] MachineHash(string machineId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("QZ-machine-v1|" + (machineId ?? string.Empty))).AsSpan(0, 16).ToArray();

    /// <summary>The hash in upper-case hex, in groups of four: XXXX-XXXX-...</summary>
    public static string FormatMachineCode(byte[] machineHash)
    {
        var hex = Convert.ToHexString(machineHash);
        return string.Join('-', Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Loads a P-256 public key from base64 SubjectPublicKeyInfo; throws FormatException or
    /// CryptographicException. The signature check runs in BouncyCastle rather than in Windows' CNG,
    /// whose ECC key import is missing from some Windows environments (Wine among them), where the
    /// trial could then never start.
    /// </summary>
    public static ECDsa LoadPublicKey(string base64)
    {
        AsymmetricKeyParameter key;
        try { key = PublicKeyFactory.CreateKey(Convert.FromBase64String(base64.Trim())); }
        catch (Exception exception) when (exception is not FormatException)
        {
            throw new CryptographicException("Not a public key.", exception);
        }
        return key is ECPublicKeyParameters { Parameters.Curve.FieldSize: 256 } ec
            ? new P256Verifier(ec)
            : throw new CryptographicException("Not a P-256 public key.");
    }

    /// <summary>Verifies IEEE P1363 (r || s) signatures of a P-256 key; it cannot sign.</summary>
    private sealed class P256Verifier : ECDsa
    {
        private readonly ECDsaSigner _signer = new();

        public P256Verifier(ECPublicKeyParameters key)
        {
            _signer.Init(false, key);
            KeySizeValue = 256;
        }

        public override byte[] SignHash(byte[] hash) => throw new NotSupportedException();

        public override bool VerifyHash(byte[] hash, byte[] signature) =>
            signature.Length == 64
            && _signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    /// <summary>A pasted key brings spaces and line breaks; none of them belongs to the key.</summary>
    public static string NormalizeKey(string? keyText) =>
        new((keyText ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Checks format, signature, machine, then expiry, in that order, and never throws. A key is
    /// valid through its whole expiry day. The payload is given out once the signature holds.
    /// </summary>
    public static LicenseKeyResult Verify(string? keyText, ECDsa publicKey, byte[] machineHash, DateTime nowUtc, out LicensePayload? payload)
    {
        payload = null;
        try
        {
            var parts = NormalizeKey(keyText).Split('.');
            if (parts.Length != 2 || !TryDecode(parts[0], out var body) || !TryDecode(parts[1], out var signature))
                return LicenseKeyResult.Malformed;

            var fields = Encoding.UTF8.GetString(body).Split('|', 4);
            if (fields.Length != 4 || fields[0] != PayloadVersion)
                return LicenseKeyResult.Malformed;

            byte[] hash;
            DateTime? expires = null;
            try { hash = Convert.FromHexString(fields[1]); }
            catch (FormatException) { return LicenseKeyResult.Malformed; }
            if (fields[2].Length > 0)
            {
                if (!DateTime.TryParseExact(fields[2], "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                    return LicenseKeyResult.Malformed;
                expires = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);
            }

            if (!publicKey.VerifyData(body, signature, HashAlgorithmName.SHA256))
                return LicenseKeyResult.BadSignature;

            payload = new LicensePayload(hash, expires, fields[3].Length > 0 ? fields[3] : null);
            if (!CryptographicOperations.FixedTimeEquals(hash, machineHash))
                return LicenseKeyResult.WrongMachine;
            if (expires is { } day && nowUtc.Date > day)
                return LicenseKeyResult.Expired;
            return LicenseKeyResult.Valid;
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or FormatException)
        {
            payload = null;
            return LicenseKeyResult.BadSignature;
        }
    }

    private static bool TryDecode(string text, out byte[] bytes)
    {
        bytes = [];
        if (text.Length == 0) return false;
        var padded = text.Replace('-', '+').Replace('_', '/');
        padded += new string('=', (4 - padded.Length % 4) % 4);
        var buffer = new byte[padded.Length];
        if (!Convert.TryFromBase64String(padded, buffer, out var written)) return false;
        bytes = buffer[..written];
        return true;
    }
}
