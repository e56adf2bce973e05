/*
 * Integration tests for the administrative jobs, run against the shared database Db and the
 * helpers from Seed. Each test creates its own rows, named with a fresh Tag, so tests can share
 * one database. Tests that sign a user in clear the session in finally, so later tests start with
 * nobody signed in.
 */
using Microsoft.Data.Sqlite;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;
using static QuaneZa.Tests.Seed;

namespace QuaneZa.Tests;

/// <summary>Settings jobs: backups, resets, users and roles, plus tasks and the audit log.</summary>
public class AdminTests
{
    /// <summary>
    /// Requires exactly one match for the name, so a duplicate after a restore would also fail the
    /// check.
    /// </summary>
    private static bool Exists(CustomerItem customer) =>
        new CustomerRepository(Db).GetAll(customer.Name).Count == 1;

    [Fact]
    public void Backup_is_made_and_restored()
    {
        var kept = Customer();
        // The backup is taken between the two customers: a restore should keep the first and drop
        // the second.
        var backup = BackupService.Instance.CreateBackup();
        Assert.Contains(BackupService.Instance.GetBackups(), x => x.FilePath == backup.FilePath);
        var later = Customer();

        BackupService.Instance.Restore(backup.FilePath);

        Assert.True(Exists(kept));
        Assert.False(Exists(later));
        // A restore leaves a copy of the database as it was before among the backups.
        Assert.Contains(BackupService.Instance.GetBackups(), x => x.FileName.StartsWith("QUANEZA_prerestore_"));
    }

    [Fact]
    public void Restore_refuses_files_outside_the_backup_folder_or_not_of_this_program()
    {
        var kept = Customer();
        // Two files are expected to be refused: the live database itself, and a database in the
        // backup folder that has only an unrelated table. Both refusals must leave the data
        // untouched.
        Refused("INVALID_BACKUP", () => BackupService.Instance.Restore(Db.DatabasePath));
        var foreign = Path.Combine(Directory.CreateDirectory(BackupService.Instance.BackupDirectory).FullName, $"other-{Tag()}.db");
        // Pooling=False lets the connection really close the file when the using block ends, so
        // Restore can open it.
        using (var connection = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Notes (Id INTEGER);";
            command.ExecuteNonQuery();
        }
        Refused("BACKUP_NOT_CYRAREL", () => BackupService.Instance.Restore(foreign));
        Assert.True(Exists(kept));
    }

    [Fact]
    public void Reset_clears_sales_then_everything_but_keeps_customers()
    {
        Shift();
        var product = Product(5m, 3);
        var customer = Customer(debt: 5m);
        var receipt = new SalesRepository(Db).CompleteSale([new SaleLineData(product.Id, 1, 5m)], "Debt", 1, "Retail", customer.Id).ReceiptNumber;
        var reset = new ResetRepository(Db);

        // ResetSales removes the sale, so its receipt can no longer be found. ResetAll then goes
        // further: the product is gone, no shift is open, and the customer's debt and bonus are
        // zero.
        Assert.True(reset.ResetSales() > 0);
        Assert.Null(new ReturnsRepository(Db).FindSale(receipt));
        Assert.Equal(5m, Reload(customer).Debt); // the manual starting debt stays

        Assert.True(reset.ResetAll() > 0);
        Assert.DoesNotContain(new ProductRepository(Db).GetAllActive(), x => x.Id == product.Id);
        Assert.Null(new CashShiftRepository(Db).GetOpenShiftId());
        Assert.Equal((0m, 0), (Reload(customer).Debt, Reload(customer).BonusPoints));
    }

    [Fact]
    public void User_is_added_and_switched_to_with_the_right_pin()
    {
        // Starts with nobody signed in, so the failed switch below can be seen as leaving
        // CurrentUser null.
        UserSessionService.Initialize();
        var users = new UserRepository(Db);
        var name = "Kassir " + Tag();
        var id = users.Add(name, "Cashier", "1234", true);
        try
        {
            Assert.False(UserSessionService.TrySwitch(id, "0000"));
            Assert.Null(UserSessionService.CurrentUser);
            Assert.True(UserSessionService.TrySwitch(id, "1234"));
            Assert.Equal(name, UserSessionService.CurrentUser!.DisplayName);
            // The defaults for Cashier allow sales but not reports.
            Assert.True(UserSessionService.CanAccessPage("sales"));
            Assert.False(UserSessionService.CanAccessPage("reports"));
            Assert.Contains(new AuditRepository(Db).GetRecent(name, "Security"), x => x.ActionCode == "Login" && x.UserName == name);

            // A restore ends in Initialize, which must tell the main window that nobody is signed in.
            var told = 0;
            EventHandler count = (_, _) => told++;
            UserSessionService.CurrentUserChanged += count;
            UserSessionService.Initialize();
            UserSessionService.CurrentUserChanged -= count;
            Assert.Equal(1, told);
            Assert.Null(UserSessionService.CurrentUser);
        }
        finally { UserSessionService.Clear(); }

        // Once the user is deactivated, the correct PIN no longer verifies.
        users.Update(id, name, "Cashier", false);
        Assert.False(users.VerifyPin(id, "1234"));
        // An unknown role code such as "Boss" is stored as Cashier.
        Assert.Equal("Cashier", users.GetById(users.Add("X " + Tag(), "Boss", "1", true))!.RoleCode);
        // Single also asserts that there is exactly one active Admin, the case the refusal depends
        // on.
        var admin = users.GetAll().Single(x => x.RoleCode == "Admin" && x.IsActive);
        Refused("LAST_ACTIVE_ADMIN", () => users.Update(admin.Id, admin.DisplayName, "Manager", true));
    }

    [Theory]
    [InlineData("Cashier", "cashshift", "dashboard")]
    [InlineData("Manager", "dashboard", "settings")]
    [InlineData("Admin", "dashboard", null)]
    public void Navigation_offers_each_role_its_own_pages(string role, string firstPage, string? shut)
    {
        // The main window lists the pages CanAccessPage allows, opens the first, and shows
        // Settings only where CanAccessPage("settings") allows.
        var users = new UserRepository(Db);
        // Each row gives a role, the first page it may open in Pages order, and a page it may not
        // open; null means none is checked.
        var id = users.Add(role + " " + Tag(), role, "2468", true);
        try
        {
            Assert.True(UserSessionService.TrySwitch(id, "2468"));
            Assert.Equal(firstPage, RolePermissionService.Pages.First(p => UserSessionService.CanAccessPage(p.Code)).Code);
            Assert.Equal(role == "Admin", UserSessionService.CanAccessPage("settings"));
            if (shut is not null) Assert.False(UserSessionService.CanAccessPage(shut));
        }
        finally { UserSessionService.Clear(); }
    }

    [Fact]
    public void Role_permissions_override_the_defaults_until_reset()
    {
        Assert.False(RolePermissionService.IsAllowed("Cashier", "reports"));
        // The override for Cashier does not change Manager, which is allowed reports by default.
        RolePermissionService.SetAllowed("Cashier", "reports", true);
        Assert.True(RolePermissionService.IsAllowed("Cashier", "reports"));
        Assert.True(RolePermissionService.GetEffective("Cashier")["reports"]);
        Assert.True(RolePermissionService.IsAllowed("Manager", "reports"));

        RolePermissionService.ResetToDefaults("Cashier");
        Assert.False(RolePermissionService.IsAllowed("Cashier", "reports"));
        // Turning off audit for Admin has no effect, and an unknown page code is denied.
        RolePermissionService.SetAllowed("Admin", "audit", false);
        Assert.True(RolePermissionService.IsAllowed("Admin", "audit"));
        Assert.False(RolePermissionService.IsAllowed("Manager", "no-such-page"));
    }

    [Fact]
    public void Task_is_added_shows_as_overdue_and_leaves_the_open_list_when_done()
    {
        var tasks = new TaskRepository(Db);
        var title = "Count shelf " + Tag();
        // The title is padded with spaces, the priority is "Urgent" and the due date is yesterday.
        // The asserts show the title trimmed, the priority stored as "Normal", and the task
        // overdue.
        var id = tasks.Add(" " + title + " ", "", DateTime.Now.AddDays(-1), "Urgent", null);

        var task = tasks.GetAll("Open").Single(x => x.Id == id);
        Assert.Equal((title, "Normal", ""), (task.Title, task.Priority, task.Details));
        Assert.True(task.IsOverdue);
        Assert.Contains(tasks.GetAll("Overdue"), x => x.Id == id);

        // Once completed, the task leaves both the Open and Overdue lists but stays in All.
        tasks.ToggleCompleted(id, true);
        Assert.DoesNotContain(tasks.GetAll("Open"), x => x.Id == id);
        Assert.DoesNotContain(tasks.GetAll("Overdue"), x => x.Id == id);
        Assert.True(tasks.GetAll("All").Single(x => x.Id == id).IsCompleted);
    }

    [Fact]
    public void Audit_query_filters_by_text_and_group()
    {
        var product = Product(1m, 0);
        var audit = new AuditRepository(Db);

        // Saving the product writes exactly one ProductSaved entry in the Catalog group, recorded
        // under "System".
        var entry = audit.GetRecent(product.Sku, "Catalog").Single();

        Assert.Equal(("ProductSaved", product.Id, "System"), (entry.ActionCode, entry.EntityId, entry.UserName));
        Assert.Empty(audit.GetRecent(product.Sku, "Sales"));
        // A null group matches any group, and days: 1 limits the search to the last day.
        Assert.Single(audit.GetRecent(product.Sku, null, days: 1));
    }
}
