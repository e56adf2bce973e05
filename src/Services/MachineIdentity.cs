/*
 * Builds a text fingerprint of the machine from the registry MachineGuid and from the BIOS UUID,
 * baseboard serial and system disk serial read through WMI. Read gathers the raw values with
 * retries. Combine filters each value through IsMeaningful and joins the ones that pass as
 * prefixed fields. A small file cache stands in when none of the WMI queries return a usable
 * value. IsMeaningful and NormalizeSerial share the same letters-and-digits, upper-case cleanup,
 * so a value is judged on the same characters that end up in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Management;

namespace QuaneZa.Services;

public static class MachineIdentity
{
    /// <summary>
    /// Rejects blanks, known firmware placeholders (matched on the trimmed text, ignoring case) and
    /// values with fewer than four letters and digits or only one distinct character. For example,
    /// "00-00-00" cleans to "000000" and fails on a single distinct character, while "AB12" passes.
    /// </summary>
    public static bool IsMeaningful(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        if (Placeholders.Contains(trimmed)) return false;
        var cleaned = new string(trimmed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return cleaned.Length >= 4 && cleaned.Distinct().Count() > 1;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so " ab-12 " becomes "AB12"; null yields an
    /// empty string.
    /// </summary>
    public static string NormalizeSerial(string? value) =>
        new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Field order is fixed (w, u, b, d) and skipped values leave no gap. For example, GUID "ABC-1"
    /// with only disk serial "xy-99" gives "w:abc-1|d:XY99", and no usable input gives an empty
    /// string. The GUID is only trimmed and lower-cased and is not run through IsMeaningful.
    /// </summary>
    public static string Combine(string? machineGuid, string? biosUuid, string? boardSerial, string? diskSerial)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(machineGuid)) parts.Add("w:" + machineGuid.Trim().ToLowerInvariant());
        if (IsMeaningful(biosUuid)) parts.Add("u:" + NormalizeSerial(biosUuid));
        if (IsMeaningful(boardSerial)) parts.Add("b:" + NormalizeSerial(boardSerial));
        if (IsMeaningful(diskSerial)) parts.Add("d:" + NormalizeSerial(diskSerial));
        return string.Join('|', parts);
    }

    public static string Read(string? cachePath = null)
    {
        // The default cache file sits under the all-users application data folder, so every
        // account on the machine shares it.
        cachePath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QUANEZA", "hw.id");

        string? machineGuid = ReadMachineGuid();
        string? biosUuid = null, boardSerial = null, diskSerial = null;
        // Runs up to three rounds and keeps any value already found (??=). It pauses 250 ms after
        // each round that still lacks the BIOS UUID or the disk serial, so finding the board
        // serial alone never ends the loop early.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            biosUuid ??= QueryFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            boardSerial ??= QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            diskSerial ??= ReadSystemDiskSerial();
            if (biosUuid != null && diskSerial != null) break;
            System.Threading.Thread.Sleep(250);
        }

        var projection = Combine(machineGuid, biosUuid, boardSerial, diskSerial);
        // The cache is read only when all three hardware values are missing, even if the
        // MachineGuid was read, so a cached result takes the place of a GUID-only projection. Any
        // hardware hit instead refreshes the cache.
        if (biosUuid == null && boardSerial == null && diskSerial == null)
        {
            // Запросы не ответили вовсе (WMI недоступен) - берём прошлый ответ.
            var cached = TryReadCache(cachePath);
            if (cached != null) return cached;
        }
        else
        {
            TryWriteCache(cachePath, projection);
        }

        // With no cache and nothing readable, the result falls back to a marker plus the computer
        // name.
        return projection.Length > 0 ? projection : "fallback|" + Environment.MachineName;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view reads the real key even from a 32-bit process instead of the
            // redirected one. A missing key or a non-string value yields null, and any exception
            // is logged and also yields null.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            AppLog.Write("License.MachineId", ex);
            return null;
        }
    }

    private static string? ReadSystemDiskSerial()
    {
        try
        {
            // SystemDrive is usually like "C:". A trailing backslash is dropped, then backslashes
            // and single quotes are escaped so the name fits inside the WQL string literal.
            var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            var escapedDrive = drive.Replace("\\", "\\\\").Replace("'", "\\'");
            using var partitions = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{escapedDrive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
            using var collection = partitions.Get();
            // Each partition of the system volume names its physical disk by DiskIndex. Partitions
            // without an index are skipped, and the first disk whose serial passes IsMeaningful
            // wins.
            foreach (ManagementObject partition in collection)
            {
                using (partition)
                {
                    if (partition["DiskIndex"] == null) continue;
                    var index = Convert.ToInt32(partition["DiskIndex"]);
                    var serial = QueryFirst($"SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = {index}", "SerialNumber");
                    if (serial != null) return serial;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("License.DiskSerial", ex);
        }

        return null;
    }

    private static string? QueryFirst(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var collection = searcher.Get();
            // Returns the trimmed value of the first instance whose property passes IsMeaningful.
            // Failures are logged with the query text and return null, so Read can try again in
            // its next round.
            foreach (ManagementObject item in collection)
            {
                using (item)
                {
                    var value = item[property]?.ToString();
                    if (IsMeaningful(value)) return value!.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("License.Wmi", ex, query);
        }

        return null;
    }

    private static string? TryReadCache(string path)
    {
        try
        {
            // A missing, unreadable or blank file all read as null.
            var value = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryWriteCache(string path, string id)
    {
        try
        {
            // Skips empty ids and skips rewriting a value identical to the cached one. Only IO and
            // access errors are swallowed; any other exception reaches the caller of Read.
            if (id.Length == 0 || TryReadCache(path) == id) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // CommonApplicationData обычно доступен на запись, но на Windows-ПОС лучше
            // перестраховываться: не записали - перестроили при следующем запуске.
        }
    }

    // Заглушки прошивок: «Default string», «System Serial Number», «Base Board Serial Number»,
    // нулевые значения с дефисами, «None», «To Be Filled By O.E.M.».
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "default string",
        "to be filled by o.e.m.",
        "to be filled by oem",
        "none",
        "not applicable",
        "not specified",
        "system serial number",
        "base board serial number",
        "chassis serial number",
        "serial number",
        "type2 - board serial number",
        "n/a",
        "na",
        "unknown",
        "0",
        "123456789",
        "03000200-0400-0500-0006-000700080009"
    };
}
