/*
 * Keeps the signed-in user for the whole process in static state, backed by a UserRepository over
 * the shared database instance. Initialize makes sure a default admin exists and then signs out.
 * TrySwitch verifies a PIN, loads the user, stores its id in app settings, writes audit entries
 * and raises CurrentUserChanged, which Clear also raises after signing out. Page access and the
 * admin-only abilities are read from the current user's role code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

public static class UserSessionService
{
    /// <summary>
    /// Created during type initialization, so DatabaseService.Instance must be ready before any
    /// member of this class is used.
    /// </summary>
    private static readonly UserRepository Repository = new(DatabaseService.Instance);
    public static UserAccount? CurrentUser { get; private set; }
    /// <summary>
    /// Raised with a null sender and empty arguments, so handlers read CurrentUser themselves.
    /// </summary>
    public static event EventHandler? CurrentUserChanged;

    /// <summary>
    /// Startup always begins signed out, and the stored user id is overwritten with an empty value.
    /// After a restore this signs the user out, so the open windows are told as by Clear.
    /// </summary>
    public static void Initialize()
    {
        Repository.EnsureDefaultAdmin();
        Clear();
    }

    public static void Clear()
    {
        CurrentUser = null;
        PersistCurrentUser();
        CurrentUserChanged?.Invoke(null, EventArgs.Empty);
    }

    public static IReadOnlyList<UserAccount> GetActiveUsers()
    {
        return Repository.GetAll().Where(x => x.IsActive).ToArray();
    }

    public static bool TrySwitch(long userId, string pin)
    {
        // A wrong PIN leaves the current user unchanged and logs the attempted user id.
        if (!Repository.VerifyPin(userId, pin))
        {
            AuditRepository.TryLog("LoginFailed", "User", userId);
            return false;
        }

        // If GetById returns null, the session becomes signed out, the change event still fires
        // and the method returns false.
        CurrentUser = Repository.GetById(userId);
        PersistCurrentUser();
        AuditRepository.TryLog("Login", "User", CurrentUser?.Id, CurrentUser?.DisplayName);
        CurrentUserChanged?.Invoke(null, EventArgs.Empty);
        return CurrentUser is not null;
    }

    public static bool CanAccessPage(string page)
        => RolePermissionService.IsAllowed(CurrentUser?.RoleCode ?? "Cashier", page);

    private static void PersistCurrentUser()
    {
        try
        {
            // Saving is best-effort, so any failure is swallowed and sign-in or sign-out still
            // goes ahead. An empty string is stored while nobody is signed in.
            new AppSettingsRepository(DatabaseService.Instance).Set("session.currentUserId", CurrentUser?.Id.ToString() ?? string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// These abilities are tied to the Admin role and are all false while nobody is signed in.
    /// </summary>
    public static bool CanManageUsers => CurrentUser?.RoleCode == "Admin";
    public static bool CanManageEquipment => CurrentUser?.RoleCode == "Admin";
    public static bool CanRestoreBackup => CurrentUser?.RoleCode == "Admin";
    public static bool CanManagePermissions => CurrentUser?.RoleCode == "Admin";
    public static bool CanEditPurchaseCost => CurrentUser?.RoleCode == "Admin";
}
