/*
 * Decides which navigation pages each role may open. Pages and Groups describe the pages and their
 * grouping, and Defaults holds the built-in manager and cashier access for each page. Overrides
 * stored through RolePermissionRepository take precedence over those defaults. Admin always gets
 * every page and cannot be changed. SetAllowed and ResetToDefaults write through the repository,
 * add an audit entry and then raise PermissionsChanged so listeners can read access again.
 */
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

public static class RolePermissionService
{
    private static readonly RolePermissionRepository Repository = new(DatabaseService.Instance);
    /// <summary>
    /// Raised after each stored change. The sender is null because the class is static.
    /// </summary>
    public static event EventHandler? PermissionsChanged;

    /// <summary>
    /// Code is the page key used in Defaults and in overrides, GroupKey matches a key in Groups,
    /// and NameKey is a localization key.
    /// </summary>
    public sealed record PageInfo(string Code, string GroupKey, string NameKey);

    /// <summary>
    /// Every Code here must also be a key in Defaults. GetEffective looks each one up with the
    /// indexer and would throw KeyNotFoundException otherwise.
    /// </summary>
    public static readonly IReadOnlyList<PageInfo> Pages = new[]
    {
        new PageInfo("dashboard", "general", "Nav.Dashboard"),
        new PageInfo("cashshift", "general", "Nav.CashShift"),

        new PageInfo("sales", "sales", "Nav.Sales"),
        new PageInfo("returns", "sales", "Nav.Returns"),
        new PageInfo("promotions", "sales", "Nav.Promotions"),

        new PageInfo("products", "products", "Nav.Catalog"),
        new PageInfo("purchases", "products", "Nav.Purchases"),
        new PageInfo("warehouse", "products", "Nav.Warehouse"),
        new PageInfo("inventory", "products", "Nav.Inventory"),

        new PageInfo("customers", "partners", "Nav.Customers"),
        new PageInfo("suppliers", "partners", "Nav.Suppliers"),
        new PageInfo("debts", "partners", "Nav.Debts"),

        new PageInfo("reports", "reports", "Nav.SummaryReports"),
        new PageInfo("advancedreports", "reports", "Nav.AdvancedReports"),
        new PageInfo("expensesreport", "reports", "Nav.Expenses"),
        new PageInfo("cashshiftsreport", "reports", "Nav.CashShiftsReport"),
        new PageInfo("extra", "reports", "Nav.Extra"),

        new PageInfo("notifications", "management", "Nav.Notifications"),
        new PageInfo("tasks", "management", "Nav.Tasks"),
        new PageInfo("audit", "management", "Nav.Audit")
    };

    /// <summary>
    /// Keys and display names of the page groups. Each PageInfo.GroupKey refers to one of these
    /// keys.
    /// </summary>
    public static readonly (string Key, string NameKey)[] Groups =
    {
        ("general", "Permissions.GroupGeneral"),
        ("sales", "Nav.Sales"),
        ("products", "Nav.Products"),
        ("partners", "Nav.Partners"),
        ("reports", "Nav.Reports"),
        ("management", "Nav.Management")
    };

    // page → (finans başçısı, kassir) — standart icazə konfiqurasiyası
    private static readonly Dictionary<string, (bool Manager, bool Cashier)> Defaults = new()
    {
        ["dashboard"] = (true, false),
        ["cashshift"] = (true, true),
        ["sales"] = (true, true),
        ["returns"] = (true, true),
        ["promotions"] = (true, false),
        ["products"] = (true, false),
        ["purchases"] = (true, false),
        ["warehouse"] = (true, false),
        ["inventory"] = (true, false),
        ["customers"] = (true, true),
        ["suppliers"] = (true, false),
        ["debts"] = (true, false),
        ["reports"] = (true, false),
        ["advancedreports"] = (true, false),
        ["expensesreport"] = (true, false),
        ["cashshiftsreport"] = (true, false),
        ["extra"] = (true, false),
        ["notifications"] = (true, true),
        ["tasks"] = (true, true),
        ["audit"] = (true, false)
    };

    /// <summary>Admin hər şeyi görür; Finans Başçısı / Kassir üçün əvvəlcə rolun saxlanmış
    /// icazəsi, yoxdursa standart icazə tətbiq olunur.</summary>
    public static bool IsAllowed(string? roleCode, string page)
    {
        // Order matters: Admin is granted before the page check, an unknown page is refused before
        // any override is read, and an override beats the default. Role "Manager" uses the manager
        // column, and any other code, null included, uses the cashier column. So a Cashier with no
        // override on "reports" gets false.
        if (roleCode == "Admin") return true;
        if (!Defaults.TryGetValue(page, out var d)) return false;
        if (Repository.GetOverrides(roleCode).TryGetValue(page, out var over)) return over;
        return roleCode switch
        {
            "Manager" => d.Manager,
            _ => d.Cashier
        };
    }

    /// <summary>
    /// Builds a page-to-access map for every entry in Pages, using the same precedence as
    /// IsAllowed. Overrides are read once for the whole loop instead of once per page.
    /// </summary>
    public static Dictionary<string, bool> GetEffective(string roleCode)
    {
        var result = new Dictionary<string, bool>();
        if (roleCode == "Admin")
        {
            foreach (var p in Pages) result[p.Code] = true;
            return result;
        }
        var overrides = Repository.GetOverrides(roleCode);
        foreach (var p in Pages)
        {
            if (overrides.TryGetValue(p.Code, out var over)) result[p.Code] = over;
            else
            {
                var d = Defaults[p.Code];
                result[p.Code] = roleCode == "Manager" ? d.Manager : d.Cashier;
            }
        }
        return result;
    }

    public static void SetAllowed(string roleCode, string page, bool allowed)
    {
        // Admin and unknown pages are ignored without error, so nothing is stored, logged or
        // raised for them.
        if (roleCode == "Admin") return; // Admin həmişə tam icazəlidir
        if (!Defaults.ContainsKey(page)) return;
        Repository.Set(roleCode, page, allowed);
        // The audit detail has the form role.page=1 or 0, for example Cashier.reports=1.
        AuditRepository.TryLog("PermissionChanged", "Role", null, $"{roleCode}.{page}={(allowed ? "1" : "0")}");
        PermissionsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void ResetToDefaults(string roleCode)
    {
        // Admin is skipped because IsAllowed and GetEffective grant it everything regardless of
        // stored data.
        if (roleCode == "Admin") return;
        Repository.ResetRole(roleCode);
        AuditRepository.TryLog("PermissionsReset", "Role", null, roleCode);
        PermissionsChanged?.Invoke(null, EventArgs.Empty);
    }
}
