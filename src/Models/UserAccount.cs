/*
 * Holds a user account's data and maps its role code and active flag to localized labels.
 * UserRoles supplies the three role codes.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class UserAccount
{
    public long Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string RoleCode { get; init; } = UserRoles.Cashier;
    public bool IsActive { get; init; } = true;
    public DateTime CreatedAt { get; init; }
    public bool MustChangePinAtLogin { get; init; }
    /// <summary>
    /// Role codes other than Admin or Manager, including unknown ones, display as cashier.
    /// </summary>
    public string RoleName => RoleCode switch { UserRoles.Admin => LocalizationService.Get("Users.RoleAdmin"), UserRoles.Manager => LocalizationService.Get("Users.RoleManager"), _ => LocalizationService.Get("Users.RoleCashier") };
    public string StatusText => IsActive ? LocalizationService.Get("Users.Active") : LocalizationService.Get("Users.Inactive");
}

public static class UserRoles
{
    public const string Admin = "Admin";
    public const string Manager = "Manager";
    public const string Cashier = "Cashier";
    /// <summary>
    /// Lists the role codes in the order Admin, Manager, Cashier.
    /// </summary>
    public static readonly string[] All = [Admin, Manager, Cashier];
}
