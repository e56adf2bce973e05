/*
 * Tracks user idle time for the auto-lock, unlocks with the current user's PIN, and checks whether
 * the current user's role ranks high enough for a named action. Lock settings and required roles
 * are read from AppSettingsRepository on every access, so changes take effect at once. Idle time
 * is one static timestamp shared by all callers.
 */
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

/// <summary>
/// Təhlükəsizlik: avtomatik ekran kilidi (standart olaraq 5 dəq hərəkətsizlikdən
/// sonra), kritik əməliyyatlar üçün tələb olunan rol və PIN-lə açma.
/// </summary>
public static class SecurityService
{
    private static readonly AppSettingsRepository Settings = new(DatabaseService.Instance);
    private static readonly UserRepository Users = new(DatabaseService.Instance);
    /// <summary>
    /// Using UTC keeps idle time unaffected by local time zone or daylight-saving changes.
    /// </summary>
    private static DateTime _lastActivityUtc = DateTime.UtcNow;

    public static bool AutoLockEnabled => Settings.GetBool("security.autoLockEnabled", true);
    /// <summary>
    /// Stored values outside 1 to 120 minutes are clamped: 0 reads as 1 and 500 reads as 120.
    /// </summary>
    public static int AutoLockMinutes => Math.Clamp(Settings.GetInt("security.autoLockMinutes", 5), 1, 120);

    public static void RecordActivity() => _lastActivityUtc = DateTime.UtcNow;
    public static TimeSpan IdleTime => DateTime.UtcNow - _lastActivityUtc;
    public static void ResetIdle() => RecordActivity();

    /// <summary>Cari istifadəçinin PIN-i ilə təsdiqləyir (kilidin açılması).</summary>
    public static bool VerifyCurrentPin(string pin)
    {
        var user = UserSessionService.CurrentUser;
        // With no signed-in user the check fails without asking the repository. The failure is
        // still logged, with null user details.
        var ok = user is not null && Users.VerifyPin(user.Id, pin);
        AuditRepository.TryLog(ok ? "UnlockSuccess" : "UnlockFailed", "Security", user?.Id, user?.DisplayName);
        if (ok) ResetIdle();
        return ok;
    }

    /// <summary>Cari istifadəçinin bu əməliyyat üçün icazəsi (rol səviyyəsi).</summary>
    public static bool IsAllowed(string action)
    {
        // The required role comes from the setting security.role.<action>, with
        // DefaultRequiredRole as the fallback, and roles are compared by Rank. With no user the
        // caller counts as Cashier (rank 1), so PriceChange, which defaults to Manager (rank 2),
        // is refused.
        var required = Settings.Get("security.role." + action, DefaultRequiredRole(action));
        return Rank(UserSessionService.CurrentUser?.RoleCode ?? "Cashier") >= Rank(required);
    }

    public static string GetRequiredRole(string action) => Settings.Get("security.role." + action, DefaultRequiredRole(action));

    public static void SetRequiredRole(string action, string role)
    {
        Settings.Set("security.role." + action, NormalizeRole(role));
    }

    public static void SetAutoLock(bool enabled, int minutes)
    {
        Settings.SetBool("security.autoLockEnabled", enabled);
        // Clamping before saving keeps the stored and logged minutes equal to what AutoLockMinutes
        // will return.
        minutes = Math.Clamp(minutes, 1, 120);
        Settings.SetInt("security.autoLockMinutes", minutes);
        // Restarts the idle clock, so a shorter timeout is counted from now rather than from older
        // activity.
        ResetIdle();
        AuditRepository.TryLog("SecuritySettingsChanged", "Security", null, $"AutoLock={enabled};Minutes={minutes}");
    }

    /// <summary>
    /// Any action not listed here requires Manager.
    /// </summary>
    private static string DefaultRequiredRole(string action) => action switch
    {
        "PriceChange" => "Manager",
        "DebtChange" => "Manager",
        "Return" => "Cashier",
        "Inventory" => "Manager",
        "RestoreBackup" => "Admin",
        _ => "Manager"
    };

    /// <summary>
    /// Any role string not listed, Cashier included, ranks 1.
    /// </summary>
    private static int Rank(string role) => role switch
    {
        "Admin" => 3,
        "Manager" => 2,
        _ => 1
    };

    /// <summary>
    /// A role not in UserRoles.All is stored as Manager.
    /// </summary>
    private static string NormalizeRole(string role) => UserRoles.All.Contains(role) ? role : "Manager";
}
