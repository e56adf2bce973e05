/*
 * Decides whether the application may run, either under a signed license key or a trial period,
 * and stores that decision's evidence on disk and in the registry. Evaluate and GetStatus call
 * EvaluateCore, which reads HMAC-protected trial records and saved keys from the primary folder,
 * the secondary folder and an optional HKCU subkey. Each evaluation writes the records back
 * through Persist, so every location holds the same trial start and a last-seen time that never
 * moves backwards. Public members that read or change the cached status take _lock. A process-wide
 * instance set by Enable lets RequireOperational gate features from anywhere.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuaneZa.Services;

/// <summary>
/// Keeps one trial record and one key in each storage location. Records are bound to this machine
/// by the machine code and by the HMAC key derived from it.
/// </summary>
public sealed class LicenseService
{
    private const string RecordFileName = "sys.cache";
    private const string KeyFileName = "license.key";
    private const string RegistryRecordValue = "sid";
    private const string RegistryKeyValue = "lic";

    /// <summary>
    /// Process-wide instance; it stays null until Enable is called, and while it is null
    /// RequireOperational does nothing.
    /// </summary>
    private static LicenseService? _current;

    public static LicenseService? Current => _current;

    public static bool IsEnforced => _current is not null;

    public static void Enable(LicenseService service) => _current = service ?? throw new ArgumentNullException(nameof(service));

    public static void RequireOperational() => _current?.EnsureOperational();

    private readonly LicenseOptions _options;
    private readonly ECDsa? _publicKey;
    private readonly byte[] _machineHash;
    private readonly byte[] _recordKey;
    private readonly object _lock = new();
    private LicenseStatus? _status;
    private DateTime _statusAtUtc;

    /// <summary>
    /// MinValue makes the first Persist call always write, because now minus MinValue is far beyond
    /// PersistInterval.
    /// </summary>
    private DateTime _persistedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Throttles rewrites of unchanged, consistent records to at most one every five minutes.
    /// </summary>
    private static readonly TimeSpan PersistInterval = TimeSpan.FromMinutes(5);

    public LicenseService(LicenseOptions options)
    {
        _options = options;
        _machineHash = LicenseCodec.MachineHash(options.MachineId);
        MachineCode = LicenseCodec.FormatMachineCode(_machineHash);
        // The HMAC key for trial records is a SHA-256 of a fixed prefix plus this machine's code.
        // Records copied from another machine therefore fail verification.
        _recordKey = SHA256.HashData(Encoding.UTF8.GetBytes("KP-record-v1|" + LicenseCodec.FormatMachineCode(_machineHash)));
        if (!string.IsNullOrWhiteSpace(options.PublicKeyBase64))
        {
            // A malformed public key is logged and left null, and evaluation then reports
            // NotConfigured.
            try { _publicKey = LicenseCodec.LoadPublicKey(options.PublicKeyBase64); }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
                AppLog.Write("License.PublicKey", exception);
            }
        }
    }

    public string MachineCode { get; }

    public LicenseStatus Evaluate()
    {
        lock (_lock)
        {
            var status = EvaluateCore();
            _status = status;
            _statusAtUtc = _options.UtcNow();
            return status;
        }
    }

    public LicenseStatus GetStatus(TimeSpan maxAge)
    {
        lock (_lock)
        {
            // The cached status is reused only while it is younger than maxAge and the clock has
            // not gone back before the time it was cached.
            if (_status is not null && _options.UtcNow() - _statusAtUtc < maxAge && _options.UtcNow() >= _statusAtUtc)
            {
                return _status;
            }
        }

        return Evaluate();
    }

    public void EnsureOperational()
    {
        // Re-evaluates at most every 30 seconds. Callers get an InvalidOperationException when the
        // state is not operational.
        if (!GetStatus(TimeSpan.FromSeconds(30)).IsOperational)
        {
            throw new InvalidOperationException("LICENSE_REQUIRED");
        }
    }

    public LicenseKeyResult Activate(string? keyText, out LicenseStatus status)
    {
        lock (_lock)
        {
            if (_publicKey is null)
            {
                status = EvaluateCore();
                _status = status;
                return LicenseKeyResult.BadSignature;
            }

            var now = _options.UtcNow();
            // Checks the key against the public key, this machine's hash and the current time
            // before anything is stored, so an invalid key leaves saved state untouched.
            var result = LicenseCodec.Verify(keyText, _publicKey, _machineHash, now, out _);
            if (result != LicenseKeyResult.Valid)
            {
                status = EvaluateCore();
                _status = status;
                return result;
            }

            WriteKey(LicenseCodec.NormalizeKey(keyText));

            var slots = ReadRecords();
            // Keeps the earliest FirstUtc found in any readable record, or uses now if there is
            // none, so activation never moves the trial start later.
            var first = slots.Where(r => r.Record is not null).Select(r => r.Record!.FirstUtc).DefaultIfEmpty(now).Min();
            WriteRecords(new TrialRecord(first, now), now);
            status = EvaluateCore();
            _status = status;
            _statusAtUtc = now;
            return LicenseKeyResult.Valid;
        }
    }

    // --------------------------------------------------------------------- Əsas qərar
    private LicenseStatus EvaluateCore()
    {
        // Checks run in order: configuration, clock rollback, a valid key, an expired key, damaged
        // records, then the trial window. A valid key wins over an expired one whatever the order
        // of the saved keys.
        var now = _options.UtcNow();

        if (_publicKey is null)
        {
            return Status(LicenseState.NotConfigured);
        }

        var slots = ReadRecords();
        var records = slots.Where(s => s.Record is not null).Select(s => s.Record!).ToList();
        var recordTampered = slots.Any(s => s.Present && s.Record is null);

        // Despite its name, this is the latest LastUtc across records, the high-water mark of time
        // seen so far.
        var firstSeen = records.Count > 0 ? records.Max(r => r.LastUtc) : (DateTime?)null;
        var first = records.Count > 0 ? records.Min(r => r.FirstUtc) : (DateTime?)null;

        // Example: last seen 10:00 with a five-minute tolerance and now 9:50 gives 9:55 < 10:00,
        // so the result is ClockTampered.
        if (firstSeen.HasValue && now + _options.ClockTolerance < firstSeen.Value)
        {
            return Status(LicenseState.ClockTampered);
        }

        LicensePayload? expiredMatch = null;
        foreach (var key in ReadKeys())
        {
            var result = LicenseCodec.Verify(key, _publicKey, _machineHash, now, out var payload);
            if (result == LicenseKeyResult.Valid && payload is not null)
            {
                Persist(slots, first ?? now, firstSeen, now);
                // Counts calendar days including today, so a key that expires today gives 1; a key
                // with no expiry gives -1.
                var days = payload.ExpiresUtc is null ? -1 : (int)(payload.ExpiresUtc.Value.Date - now.Date).TotalDays + 1;
                return new LicenseStatus(LicenseState.Licensed, days, payload.ExpiresUtc, payload.Customer, MachineCode);
            }

            if (result == LicenseKeyResult.Expired && payload is not null)
            {
                expiredMatch = payload;
            }
        }

        if (expiredMatch is not null)
        {
            return new LicenseStatus(LicenseState.LicenseExpired, 0, expiredMatch.ExpiresUtc, expiredMatch.Customer, MachineCode);
        }

        // Reported only when no slot holds a verified record but some slot holds text that failed
        // to parse. If any record verifies, Persist later overwrites the damaged slots.
        if (records.Count == 0 && recordTampered)
        {
            return Status(LicenseState.RecordsTampered);
        }

        var start = first ?? now;

        // Outside evidence of earlier use can only move the trial start back. A start in the
        // future is clamped to now.
        var evidence = SafeEvidence();
        if (evidence is { } known && known < start)
        {
            start = known;
        }

        if (start > now)
        {
            start = now;
        }

        Persist(slots, start, firstSeen, now);

        var elapsed = now - start;
        var trial = TimeSpan.FromDays(_options.TrialDays);
        if (elapsed >= trial)
        {
            return Status(LicenseState.TrialExpired);
        }

        // Rounds up and never shows fewer than one day. Example: a 14-day trial with 3.5 days
        // elapsed leaves 10.5 days, shown as 11.
        var left = Math.Max(1, (int)Math.Ceiling((trial - elapsed).TotalDays));
        return new LicenseStatus(LicenseState.Trial, left, start + trial, string.Empty, MachineCode);
    }

    private LicenseStatus Status(LicenseState state)
        => new(state, 0, null, string.Empty, MachineCode);

    private DateTime? SafeEvidence()
    {
        try { return _options.EarliestEvidenceUtc(); }
        catch (Exception exception)
        {
            AppLog.Write("License.Evidence", exception);
            return null;
        }
    }

    // ---------------------------------------------------------------- Yerlər
    private IEnumerable<string> RecordFiles()
    {
        if (!string.IsNullOrWhiteSpace(_options.PrimaryFolder))
        {
            yield return Path.Combine(_options.PrimaryFolder, RecordFileName);
        }

        if (!string.IsNullOrWhiteSpace(_options.SecondaryFolder))
        {
            yield return Path.Combine(_options.SecondaryFolder, RecordFileName);
        }
    }

    private IEnumerable<string> KeyFiles()
    {
        if (!string.IsNullOrWhiteSpace(_options.PrimaryFolder))
        {
            yield return Path.Combine(_options.PrimaryFolder, KeyFileName);
        }

        if (!string.IsNullOrWhiteSpace(_options.SecondaryFolder))
        {
            yield return Path.Combine(_options.SecondaryFolder, KeyFileName);
        }
    }

    // --------------------------------------------------------------- Qeydlər
    private sealed record TrialRecord(DateTime FirstUtc, DateTime LastUtc);
    /// <summary>
    /// Present means the location held non-blank text. A present slot with a null Record held text
    /// that failed format, machine or HMAC checks.
    /// </summary>
    private sealed record Slot(bool Present, TrialRecord? Record);

    private List<Slot> ReadRecords()
    {
        var slots = new List<Slot>();
        foreach (var file in RecordFiles())
        {
            slots.Add(ParseSlot(ReadFile(file)));
        }

        if (_options.RegistrySubKey is not null)
        {
            slots.Add(ParseSlot(ReadRegistry(RegistryRecordValue)));
        }

        return slots;
    }

    /// <summary>
    /// Blank or missing text counts as absent, not as tampered.
    /// </summary>
    private Slot ParseSlot(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Slot(false, null);
        }

        return new Slot(true, TryParseRecord(text.Trim()));
    }

    private string Serialize(TrialRecord record)
    {
        // Format: version "1", FirstUtc ticks, LastUtc ticks and machine code, joined by '|' and
        // followed by a hex HMAC-SHA256 of that body.
        var body = string.Join('|',
            "1",
            record.FirstUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.LastUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MachineCode);
        return body + "|" + Convert.ToHexString(HMACSHA256.HashData(_recordKey, Encoding.UTF8.GetBytes(body)));
    }

    private TrialRecord? TryParseRecord(string text)
    {
        var parts = text.Split('|');
        // Needs exactly five fields, version "1" and this machine's code before the MAC is
        // checked.
        if (parts.Length != 5 || parts[0] != "1" || parts[3] != MachineCode)
        {
            return null;
        }

        var body = string.Join('|', parts[0], parts[1], parts[2], parts[3]);
        byte[] mac;
        try { mac = Convert.FromHexString(parts[4]); }
        catch (FormatException) { return null; }

        var expected = HMACSHA256.HashData(_recordKey, Encoding.UTF8.GetBytes(body));
        // Fixed-time comparison; a MAC of the wrong length also fails.
        if (!CryptographicOperations.FixedTimeEquals(mac, expected))
        {
            return null;
        }

        // NumberStyles.None rejects signs and whitespace. The tick range check stops the DateTime
        // constructor below from throwing.
        if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var first)
            || !long.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var last)
            || first < DateTime.MinValue.Ticks || first > DateTime.MaxValue.Ticks
            || last < DateTime.MinValue.Ticks || last > DateTime.MaxValue.Ticks)
        {
            return null;
        }

        return new TrialRecord(new DateTime(first, DateTimeKind.Utc), new DateTime(last, DateTimeKind.Utc));
    }

    private void Persist(List<Slot> slots, DateTime first, DateTime? lastSeen, DateTime now)
    {
        // Last-seen only ever grows: a stored value later than now is kept, so rolling the clock
        // back cannot lower it.
        var last = lastSeen is { } seen && seen > now ? seen : now;
        var ownRecordAbsent = slots.Any(s => s.Record is null);
        var ownRecordStale = slots.Any(s => s.Record is not null && s.Record.FirstUtc != first);
        // Writing is skipped only when every slot verified, all agree on the start, and the last
        // write was under five minutes ago and not in the future.
        if (!ownRecordAbsent && !ownRecordStale && now >= _persistedAtUtc && now - _persistedAtUtc < PersistInterval)
        {
            return;
        }

        WriteRecords(new TrialRecord(first, last), now);
    }

    private void WriteRecords(TrialRecord record, DateTime now)
    {
        var text = Serialize(record);
        foreach (var file in RecordFiles())
        {
            WriteFile(file, text);
        }

        if (_options.RegistrySubKey is not null)
        {
            WriteRegistry(RegistryRecordValue, text);
        }

        // Set even when some writes failed, because the write helpers log errors and do not throw.
        _persistedAtUtc = now;
    }

    // ------------------------------------------------------------------ Lisens

    private IEnumerable<string> ReadKeys()
    {
        // Trimmed duplicates are dropped, so the same key saved in several places is verified
        // once.
        var seen = new HashSet<string>();
        foreach (var file in KeyFiles())
        {
            var text = ReadFile(file);
            if (!string.IsNullOrWhiteSpace(text) && seen.Add(text.Trim()))
            {
                yield return text.Trim();
            }
        }

        if (_options.RegistrySubKey is not null)
        {
            var text = ReadRegistry(RegistryKeyValue);
            if (!string.IsNullOrWhiteSpace(text) && seen.Add(text.Trim()))
            {
                yield return text.Trim();
            }
        }
    }

    private void WriteKey(string key)
    {
        foreach (var file in KeyFiles())
        {
            WriteFile(file, key);
        }

        if (_options.RegistrySubKey is not null)
        {
            WriteRegistry(RegistryKeyValue, key);
        }
    }

    // ---------------------------------------------------------------- Disk + reyestr
    private static string? ReadFile(string path)
    {
        // Read errors are logged and treated as an absent value.
        try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("License.Read", exception, path);
            return null;
        }
    }

    private static void WriteFile(string path, string text)
    {
        try
        {
            // Creates the folder first so a fresh install can save; write errors are only logged.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text, Encoding.UTF8);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("License.Write", exception, path);
        }
    }

    private string? ReadRegistry(string name)
    {
        try
        {
            // A missing subkey gives null, which reads as an absent value.
            using var key = Registry.CurrentUser.OpenSubKey(_options.RegistrySubKey!);
            return key?.GetValue(name) as string;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppLog.Write("License.RegistryRead", exception);
            return null;
        }
    }

    private void WriteRegistry(string name, string text)
    {
        try
        {
            // CreateSubKey opens the HKCU subkey, or creates it when it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(_options.RegistrySubKey!);
            key?.SetValue(name, text, RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppLog.Write("License.RegistryWrite", exception);
        }
    }
}
