/*
 * Declares the outcomes for overall licence status and for checking a single licence key. It also
 * embeds the public key that licence signatures are checked against.
 */
namespace QuaneZa.Services;

public enum LicenseState
{
    Licensed,
    Trial,
    TrialExpired,
    LicenseExpired,
    ClockTampered,
    RecordsTampered,
    NotConfigured
}

public enum LicenseKeyResult
{
    Valid,
    Malformed,
    BadSignature,
    WrongMachine,
    Expired
}

internal static class LicensePublicKey
{
    /// <summary>Licence-signing public key (P-256 SPKI, DER, base64).</summary>
    public const string Base64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7Dd+dhnXzdaItglJJUSCo6eIbboVv+xnTscQdgEEzSchtHHmavPiLyGdKvRoQgESQKYtQIh7rtrdXNsSgZVuVQ==";
}
