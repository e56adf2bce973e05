using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

/// <summary>
/// A process normally goes through Instance, but the public constructor lets an instance point at
/// another data directory and be installed with OverrideInstance.
/// </summary>
public sealed class DatabaseService
{
    public const int CurrentSchemaVersion = 12;
    /// <summary>
    /// The schema script seeds a warehouse row with this same Id through INSERT OR IGNORE, so the
    /// constant and the seeded Id must stay equal.
    /// </summary>
    public const long DefaultWarehouseId = 1;
    /// <summary>
    /// Built in the static initializer with the parameterless constructor, so the default path is
    /// fixed as soon as the type is first used; nothing touches the disk until Initialize runs.
    /// </summary>
    public static DatabaseService Instance { get; private set; } = new();
    /// <summary>
    /// Null is rejected with ArgumentNullException before the assignment, so Instance never becomes
    /// null; every later read of Instance sees the replacement.
    /// </summary>
    public static void OverrideInstance(DatabaseService service) =>
 Instance = service ?? throw new ArgumentNullException(nameof(service));
    /// <summary>
    /// NewNumber takes this lock for the whole read-compare-store of LastNumbers, so two threads
    /// can never be given the same stamp for one prefix.
    /// </summary>
    private static readonly object NumberLock = new();
    /// <summary>
    /// Holds the last stamp issued for each prefix in this process only. It starts empty on every
    /// run, so ordering across restarts rests on the clock alone, and millisecond and second
    /// numbers for one prefix share a single entry.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastNumbers = new();

    /// <summary>
    /// Truncates UTC now to the chosen unit and, if that is not later than the last stamp for the
    /// prefix, uses last plus one unit instead. For example, in millisecond mode 12:00:00.1239
    /// becomes .123, and if .123 was already issued the result is .124, giving a time part of
    /// 120000124. A burst faster than one call per unit runs ahead of the wall clock by one unit
    /// per call.
    /// </summary>
    public static string NewNumber(string prefix, bool milliseconds = true)
    {
        // Document numbers must be unique AND strictly ordered — callers rely
        // on the latest by number being the latest created.
        lock (NumberLock)
        {
            // UtcNow does not jump at daylight-saving changes, and the formatted number therefore
            // shows UTC time, not local time.
            var stamp = DateTime.UtcNow;
            // The unit is 10,000 ticks in millisecond mode and 10,000,000 ticks in second mode.
            // Stamps are kept on these boundaries so the formatted text, which drops anything
            // finer, differs for each value issued.
            var unit = milliseconds ? TimeSpan.TicksPerMillisecond : TimeSpan.TicksPerSecond;
            // Ticks % unit is the sub-unit remainder, so subtracting it rounds down: 12:00:00.1239
            // in millisecond mode loses its 9,000 spare ticks. The Kind is carried over so the
            // stamp stays Utc.
            stamp = new DateTime(stamp.Ticks - (stamp.Ticks % unit), stamp.Kind);
            // This covers two cases: a second call within the same unit, or a clock that stepped
            // backwards. Because the bump is taken from last rather than from now, a clock moved
            // back by a minute still yields increasing numbers until it catches up.
            if (LastNumbers.TryGetValue(prefix, out var last) && stamp <= last)
                stamp = new DateTime(last.Ticks + unit, last.Kind);
            // Stored before returning, while the lock is still held, so the next caller compares
            // against this stamp.
            LastNumbers[prefix] = stamp;
            // Every field is fixed-width digits, so for one prefix the strings sort in the same
            // order as the stamps, e.g. P-yyyyMMdd-HHmmssfff for prefix P.
            return milliseconds
                ? $"{prefix}-{stamp:yyyyMMdd-HHmmssfff}"
                : $"{prefix}-{stamp:yyyyMMdd-HHmmss}";
        }
    }

    /// <summary>Current user id as a command parameter value, or DBNull outside login.</summary>
    public static object CurrentUserIdParameter() =>
        (object?)Services.UserSessionService.CurrentUser?.Id ?? DBNull.Value;

    /// <summary>
    /// Folder that holds the database file. Initialize creates it, and its parent folder receives
    /// the Backups directory for pre-migration copies.
    /// </summary>
    public string DataDirectory { get; }
    /// <summary>
    /// Always the file quaneza.db inside DataDirectory. Both Initialize's existence check and the
    /// connection string use this path.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Default location is &lt;LocalApplicationData&gt;/QUANEZA/Data. Backups go to the sibling
    /// folder QUANEZA/Backups.
    /// </summary>
    private DatabaseService() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Data"))
    {
    }

    /// <summary>
    /// Serializes Initialize and the flag reset in ReinitializeAfterRestore. The lock is per
    /// instance, so two instances on the same file are not serialized against each other.
    /// </summary>
    private readonly object _initializeLock = new();

    /// <summary>
    /// Only computes paths and the connection string; no folder is created and no file is opened
    /// until Initialize.
    /// </summary>
    public DatabaseService(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        DatabasePath = Path.Combine(DataDirectory, "quaneza.db");
        // ReadWriteCreate lets the first open create the file. Shared cache makes connections
        // opened in this process from the same string share one page cache.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        // Computed once and reused by OpenConnectionCore for every connection.
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Runs in this order: create the folder, note whether the file existed, protect it, then
    /// migrate in one transaction. If anything throws, the using disposes the transaction
    /// uncommitted, which rolls it back, and _initialized stays false, so the next call retries
    /// from the start.
    /// </summary>
    public void Initialize()
    {
        // The unlocked read is only a fast path; the schema work itself runs
        // one caller at a time.
        if (_initialized) return;
        lock (_initializeLock)
        {
            // A thread that waited on the lock while another finished initializing returns here
            // without repeating the schema work.
            if (_initialized) return;
            Directory.CreateDirectory(DataDirectory);
            // Must be read before the connection is opened, because opening with ReadWriteCreate
            // creates an empty file and this check would then always be true.
            var existed = File.Exists(DatabasePath);
        // Uses OpenConnectionCore rather than OpenConnection: OpenConnection calls Initialize, and
        // with _initialized still false that call would recurse, since the lock is reentrant for
        // the same thread.
        using var connection = OpenConnectionCore();
        // A brand-new file skips the protection step entirely; an existing but empty file is let
        // through inside ProtectExistingDatabase.
        if (existed)
            ProtectExistingDatabase(connection);
        // The pre-migration backup has already been written outside this transaction. From here
        // on, the schema, the backfill and the version stamp are committed together or not at all.
        using var transaction = connection.BeginTransaction();
        // Must run before BackfillProductSuppliers, because that query reads Products.SupplierId,
        // and on older databases ExecuteSchema is what adds that column.
        ExecuteSchema(connection, transaction);
        // Link products with purchase history to the supplier that delivered
        // them, so they appear under 'By supplier' / 'Without supplier'
        // correctly from the start.
        BackfillProductSuppliers(connection, transaction);
        using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite refuses to run a command on a connection with an open
            // transaction unless the command's Transaction is set, so every command here and in
            // the helpers sets it.
            command.Transaction = transaction;
            // Stamped inside the same transaction, so a file reports the new version only once the
            // migration it describes has been committed. A failed migration leaves the old number,
            // and the next start backs the file up again.
            command.CommandText = $"PRAGMA user_version = {CurrentSchemaVersion};";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
            // Set only after Commit succeeds; an exception anywhere above leaves it false.
            _initialized = true;
        }
    }

    /// <summary>
    /// Links products to the supplier of their most recent purchase, but only
    /// where no supplier was chosen yet. Without this, the 'By supplier' /
    /// 'Without supplier' filters look empty for stock bought before the link
    /// existed.
    /// </summary>
    private static void BackfillProductSuppliers(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Takes the supplier of the highest-Id Posted receipt that contains the product, e.g.
        // Posted receipts 3 (supplier 2) and 8 (supplier 5) give supplier 5; other statuses are
        // ignored. If that receipt's SupplierId is NULL the product stays NULL. The EXISTS clause
        // limits the update to products with such a receipt. Each product it does update still
        // fires TR_Audit_ProductUpdate, because prices are unchanged, and so adds a ProductSaved
        // audit row.
        command.CommandText = """
UPDATE Products
SET SupplierId = (
    SELECT pr.SupplierId
    FROM PurchaseReceiptItems pri
    JOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId
    WHERE pri.ProductId = Products.Id AND pr.Status = 'Posted'
    ORDER BY pr.Id DESC
    LIMIT 1)
WHERE SupplierId IS NULL
  AND EXISTS (
    SELECT 1
    FROM PurchaseReceiptItems pri
    JOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId
    WHERE pri.ProductId = Products.Id AND pr.Status = 'Posted');
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every migration here is additive (EnsureColumn / CREATE TABLE IF NOT
    /// EXISTS), so an old database opens cleanly after an upgrade. What this
    /// guards against instead: (1) upgrading a database of an older schema
    /// without a copy to go back to, and (2) a downgrade where the app meets a
    /// database written by a NEWER version — the one case a migration cannot
    /// recover from.
    /// </summary>
    private void ProtectExistingDatabase(SqliteConnection connection)
    {
        long from;
        long tables;
        using (var command = connection.CreateCommand())
        {
            // SQLite reports user_version 0 for a file that never had it set, so a populated file
            // from before versioning counts as v0 and is backed up.
            command.CommandText = "PRAGMA user_version;";
            from = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        using (var command = connection.CreateCommand())
        {
            // Counts only tables; an empty or zero-byte file has none and is let through without a
            // check or backup.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table';";
            tables = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        if (tables == 0) return; // fresh file, nothing to protect

        // Thrown before any transaction starts, so the newer file is left unchanged, Initialize
        // propagates the exception and _initialized stays false. The message begins with a fixed
        // code followed by both version numbers.
        if (from > CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"DATABASE_NEWER_THAN_APP: database schema v{from}, application supports v{CurrentSchemaVersion}.");
        // Values above the current version were rejected just above, so this matches only
        // equality.
        if (from >= CurrentSchemaVersion) return; // already current

        // Back up *before* the migration, so there is always a way back if it
        // goes wrong.
        var backups = Path.Combine(Path.GetDirectoryName(DataDirectory) ?? DataDirectory, "Backups");
        // Backups sits beside DataDirectory. When DataDirectory has no parent, such as a drive
        // root, GetDirectoryName returns null and Backups goes inside DataDirectory instead;
        // CreateDirectory does nothing if the folder exists.
        Directory.CreateDirectory(backups);
        // For v9 the name is QUANEZA_premigrate-v9_ followed by local date and time down to
        // milliseconds. It uses DateTime.Now, unlike the UTC stamps of NewNumber.
        var target = Path.Combine(backups,
            $"QUANEZA_premigrate-v{from}_{DateTime.Now:yyyyMMdd_HHmmssfff}.db");
        // Pooling is off, so disposing this connection closes the backup file at once instead of
        // leaving it held by the connection pool.
        using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = target,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString()))
        {
            // Opening creates the target file; BackupDatabase then copies the whole source
            // database into it through SQLite's online backup.
            destination.Open();
            // Online backup is transactionally consistent even with WAL open.
            connection.BackupDatabase(destination);
        }
    }

    /// <summary>
    /// Run Initialize() again after a restore, so the restored file is checked
    /// and brought up to the current schema.
    /// </summary>
    public void ReinitializeAfterRestore()
    {
        // Cleared under the lock so the reset cannot interleave with a running Initialize.
        lock (_initializeLock) _initialized = false;
        // Runs the full path again, including ProtectExistingDatabase, so a restored older file is
        // backed up and migrated and a restored newer file is refused.
        Initialize();
    }

    /// <summary>
    /// Each call returns a new open connection that the caller owns and must dispose. Only the
    /// first call, or the first after ReinitializeAfterRestore, does the schema work.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        Initialize();
        return OpenConnectionCore();
    }

    private SqliteConnection OpenConnectionCore()
    {
        var connection = new SqliteConnection(_connectionString);
        // With ReadWriteCreate this creates the file if it is missing, which is why Initialize
        // checks File.Exists before calling here.
        connection.Open();
        using var command = connection.CreateCommand();
        // foreign_keys is off by default on every SQLite connection, so setting it here is what
        // makes the REFERENCES and ON DELETE CASCADE clauses in the schema take effect.
        // busy_timeout makes a locked file wait up to 5000 ms instead of failing at once. WAL mode
        // is stored in the file itself and lets readers run alongside one writer.
        command.CommandText = """
PRAGMA foreign_keys = ON;
PRAGMA busy_timeout = 5000;
PRAGMA journal_mode = WAL;
""";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// On a fresh file, CREATE TABLE builds the full tables and most EnsureColumn calls do nothing.
    /// On an old file, CREATE TABLE IF NOT EXISTS skips tables that already exist, so later columns
    /// arrive through EnsureColumn. Every index, backfill and later step that uses an added column
    /// comes after the EnsureColumn that adds it.
    /// </summary>
    private static void ExecuteSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Microsoft.Data.Sqlite runs the statements in one CommandText in order. Partial unique
        // indexes enforce three rules: active products cannot share a Sku while inactive ones may
        // reuse it, at most one CashShifts row can have Status 'Open', and non-empty promo codes
        // are unique. The INSERT OR IGNORE seeds leave an existing row with the same Id unchanged,
        // so rerunning the script never duplicates them.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS AppSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Warehouses (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    NameRu TEXT NOT NULL,
    NameAz TEXT NOT NULL,
    IsDefault INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Categories (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentId INTEGER NULL,
    NameRu TEXT NOT NULL,
    NameAz TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (ParentId) REFERENCES Categories(Id)
);

CREATE TABLE IF NOT EXISTS Brands (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Suppliers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ContactPerson TEXT NULL,
    Phone TEXT NULL,
    WhatsApp TEXT NULL,
    Email TEXT NULL,
    TaxId TEXT NULL,
    Address TEXT NULL,
    Notes TEXT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Customers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Phone TEXT NULL,
    WhatsApp TEXT NULL,
    Email TEXT NULL,
    DiscountPercent REAL NOT NULL DEFAULT 0,
    BonusPoints INTEGER NOT NULL DEFAULT 0,
    DebtMinor INTEGER NOT NULL DEFAULT 0,
    Notes TEXT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Products (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NameKey TEXT NOT NULL DEFAULT '',
    CustomName TEXT NULL,
    Sku TEXT NOT NULL,
    CategoryKey TEXT NOT NULL DEFAULT '',
    CustomCategory TEXT NULL,
    VariantKey TEXT NOT NULL DEFAULT '',
    CustomVariant TEXT NULL,
    BrandId INTEGER NULL,
    RetailPriceMinor INTEGER NOT NULL DEFAULT 0,
    WholesalePriceMinor INTEGER NOT NULL DEFAULT 0,
    IsFavorite INTEGER NOT NULL DEFAULT 0,
    SalesCount INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (BrandId) REFERENCES Brands(Id)
);

CREATE UNIQUE INDEX IF NOT EXISTS IX_Products_Sku
    ON Products(Sku) WHERE IsActive = 1;

CREATE TABLE IF NOT EXISTS ProductBarcodes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    Barcode TEXT NOT NULL UNIQUE,
    IsPrimary INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS IX_ProductBarcodes_ProductId
    ON ProductBarcodes(ProductId);

CREATE TABLE IF NOT EXISTS StockBalances (
    ProductId INTEGER NOT NULL,
    WarehouseId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL DEFAULT 0,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (ProductId, WarehouseId),
    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE,
    FOREIGN KEY (WarehouseId) REFERENCES Warehouses(Id)
);

CREATE TABLE IF NOT EXISTS InventoryMovements (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    WarehouseId INTEGER NOT NULL,
    QuantityDelta INTEGER NOT NULL,
    MovementType TEXT NOT NULL,
    ReferenceType TEXT NULL,
    ReferenceId INTEGER NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (ProductId) REFERENCES Products(Id),
    FOREIGN KEY (WarehouseId) REFERENCES Warehouses(Id)
);

CREATE TABLE IF NOT EXISTS CashShifts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ShiftNumber TEXT NOT NULL UNIQUE,
    OpenedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    ClosedAtUtc TEXT NULL,
    OpeningCashMinor INTEGER NOT NULL DEFAULT 0,
    ClosingCashMinor INTEGER NULL,
    ExpectedCashMinor INTEGER NULL,
    Status TEXT NOT NULL DEFAULT 'Open'
);

CREATE UNIQUE INDEX IF NOT EXISTS IX_CashShifts_OneOpen
    ON CashShifts(Status) WHERE Status = 'Open';

CREATE TABLE IF NOT EXISTS CashMovements (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CashShiftId INTEGER NOT NULL,
    MovementType TEXT NOT NULL,
    AmountMinor INTEGER NOT NULL,
    Notes TEXT NULL,
    ReferenceType TEXT NULL,
    ReferenceId INTEGER NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (CashShiftId) REFERENCES CashShifts(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS Sales (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ReceiptNumber TEXT NOT NULL UNIQUE,
    CustomerId INTEGER NULL,
    CashShiftId INTEGER NULL,
    SaleType TEXT NOT NULL DEFAULT 'Retail',
    SubtotalMinor INTEGER NOT NULL DEFAULT 0,
    DiscountMinor INTEGER NOT NULL DEFAULT 0,
    TotalMinor INTEGER NOT NULL DEFAULT 0,
    ReturnedMinor INTEGER NOT NULL DEFAULT 0,
    PaymentMethod TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'Completed',
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (CustomerId) REFERENCES Customers(Id),
    FOREIGN KEY (CashShiftId) REFERENCES CashShifts(Id)
);

CREATE TABLE IF NOT EXISTS SaleItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SaleId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL,
    ReturnedQuantity INTEGER NOT NULL DEFAULT 0,
    UnitPriceMinor INTEGER NOT NULL,
    LineTotalMinor INTEGER NOT NULL,
    FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE TABLE IF NOT EXISTS ReturnReceipts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ReturnNumber TEXT NOT NULL UNIQUE,
    SaleId INTEGER NOT NULL,
    CashShiftId INTEGER NULL,
    TotalMinor INTEGER NOT NULL DEFAULT 0,
    RefundMethod TEXT NOT NULL,
    Notes TEXT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (SaleId) REFERENCES Sales(Id),
    FOREIGN KEY (CashShiftId) REFERENCES CashShifts(Id)
);

CREATE TABLE IF NOT EXISTS ReturnItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ReturnReceiptId INTEGER NOT NULL,
    SaleItemId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL,
    UnitPriceMinor INTEGER NOT NULL,
    LineTotalMinor INTEGER NOT NULL,
    FOREIGN KEY (ReturnReceiptId) REFERENCES ReturnReceipts(Id) ON DELETE CASCADE,
    FOREIGN KEY (SaleItemId) REFERENCES SaleItems(Id),
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE TABLE IF NOT EXISTS PurchaseReceipts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DocumentNumber TEXT NOT NULL UNIQUE,
    SupplierId INTEGER NULL,
    WarehouseId INTEGER NOT NULL,
    TotalMinor INTEGER NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Posted',
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id),
    FOREIGN KEY (WarehouseId) REFERENCES Warehouses(Id)
);

CREATE TABLE IF NOT EXISTS PurchaseReceiptItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PurchaseReceiptId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL,
    UnitCostMinor INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (PurchaseReceiptId) REFERENCES PurchaseReceipts(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE TABLE IF NOT EXISTS AppUsers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DisplayName TEXT NOT NULL,
    RoleCode TEXT NOT NULL DEFAULT 'Cashier',
    PinHash BLOB NOT NULL,
    PinSalt BLOB NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS RolePermissions (
    RoleCode TEXT NOT NULL,
    PermissionCode TEXT NOT NULL,
    IsAllowed INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (RoleCode, PermissionCode)
);

CREATE TABLE IF NOT EXISTS BackupHistory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FileName TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    IsAutomatic INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS LabelTemplates (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Columns INTEGER NOT NULL DEFAULT 2,
    ShowPrice INTEGER NOT NULL DEFAULT 1,
    IsDefault INTEGER NOT NULL DEFAULT 0
);

INSERT OR IGNORE INTO LabelTemplates (Id, Name, Columns, ShowPrice, IsDefault)
VALUES (1, 'CYRAREL Default', 2, 1, 1);



CREATE TABLE IF NOT EXISTS SupplierPayments (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SupplierId INTEGER NOT NULL,
    PurchaseReceiptId INTEGER NULL,
    AmountMinor INTEGER NOT NULL,
    Notes TEXT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id),
    FOREIGN KEY (PurchaseReceiptId) REFERENCES PurchaseReceipts(Id)
);

CREATE TABLE IF NOT EXISTS InventorySessions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SessionNumber TEXT NOT NULL UNIQUE,
    WarehouseId INTEGER NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Draft',
    StartedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CompletedAtUtc TEXT NULL,
    Notes TEXT NULL,
    FOREIGN KEY (WarehouseId) REFERENCES Warehouses(Id)
);

CREATE TABLE IF NOT EXISTS InventorySessionItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    InventorySessionId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    SystemQuantity INTEGER NOT NULL DEFAULT 0,
    CountedQuantity INTEGER NOT NULL DEFAULT 0,
    UNIQUE (InventorySessionId, ProductId),
    FOREIGN KEY (InventorySessionId) REFERENCES InventorySessions(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE TABLE IF NOT EXISTS StockTransfers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TransferNumber TEXT NOT NULL UNIQUE,
    FromWarehouseId INTEGER NOT NULL,
    ToWarehouseId INTEGER NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Posted',
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (FromWarehouseId) REFERENCES Warehouses(Id),
    FOREIGN KEY (ToWarehouseId) REFERENCES Warehouses(Id)
);

CREATE TABLE IF NOT EXISTS StockTransferItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StockTransferId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL,
    FOREIGN KEY (StockTransferId) REFERENCES StockTransfers(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE TABLE IF NOT EXISTS Promotions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NameRu TEXT NOT NULL,
    NameAz TEXT NOT NULL,
    PromotionType TEXT NOT NULL DEFAULT 'Percent',
    ScopeCode TEXT NOT NULL DEFAULT 'All',
    ProductId INTEGER NULL,
    CategoryText TEXT NULL,
    PromoCode TEXT NULL,
    PercentValue REAL NOT NULL DEFAULT 0,
    FixedMinor INTEGER NOT NULL DEFAULT 0,
    BuyQuantity INTEGER NOT NULL DEFAULT 2,
    FreeQuantity INTEGER NOT NULL DEFAULT 1,
    StartsAtUtc TEXT NOT NULL,
    EndsAtUtc TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);

CREATE INDEX IF NOT EXISTS IX_Promotions_ActivePeriod
    ON Promotions(IsActive, StartsAtUtc, EndsAtUtc);

CREATE UNIQUE INDEX IF NOT EXISTS IX_Promotions_PromoCode
    ON Promotions(PromoCode) WHERE PromoCode IS NOT NULL AND PromoCode <> '';

CREATE TABLE IF NOT EXISTS BonusTransactions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CustomerId INTEGER NOT NULL,
    SaleId INTEGER NULL,
    PointsDelta INTEGER NOT NULL,
    ReasonCode TEXT NOT NULL,
    ReferenceNumber TEXT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (CustomerId) REFERENCES Customers(Id),
    FOREIGN KEY (SaleId) REFERENCES Sales(Id)
);

CREATE INDEX IF NOT EXISTS IX_BonusTransactions_CustomerId
    ON BonusTransactions(CustomerId, Id DESC);

CREATE TABLE IF NOT EXISTS TaskItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    Details TEXT NULL,
    DueAtUtc TEXT NULL,
    Priority TEXT NOT NULL DEFAULT 'Normal',
    AssignedUserId INTEGER NULL,
    CreatedByUserId INTEGER NULL,
    Status TEXT NOT NULL DEFAULT 'Open',
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CompletedAtUtc TEXT NULL,
    FOREIGN KEY (AssignedUserId) REFERENCES AppUsers(Id),
    FOREIGN KEY (CreatedByUserId) REFERENCES AppUsers(Id)
);

CREATE INDEX IF NOT EXISTS IX_TaskItems_StatusDue ON TaskItems(Status, DueAtUtc);

CREATE TABLE IF NOT EXISTS NotificationState (
    NotificationKey TEXT PRIMARY KEY,
    IsRead INTEGER NOT NULL DEFAULT 0,
    LastSeenValue TEXT NULL,
    UpdatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS AuditLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserId INTEGER NULL,
    ActionCode TEXT NOT NULL,
    EntityType TEXT NULL,
    EntityId INTEGER NULL,
    Details TEXT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (UserId) REFERENCES AppUsers(Id)
);

CREATE INDEX IF NOT EXISTS IX_AuditLog_CreatedAtUtc ON AuditLog(CreatedAtUtc);
CREATE INDEX IF NOT EXISTS IX_AuditLog_UserId ON AuditLog(UserId);

CREATE TABLE IF NOT EXISTS ProductImports (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UserId INTEGER NULL,
    FileName TEXT NOT NULL DEFAULT '',
    SheetName TEXT NOT NULL DEFAULT '',
    UpdateExisting INTEGER NOT NULL DEFAULT 0,
    TotalRows INTEGER NOT NULL DEFAULT 0,
    AddedCount INTEGER NOT NULL DEFAULT 0,
    UpdatedCount INTEGER NOT NULL DEFAULT 0,
    SkippedCount INTEGER NOT NULL DEFAULT 0,
    ErrorCount INTEGER NOT NULL DEFAULT 0,
    Pieces INTEGER NOT NULL DEFAULT 0,
    PurchaseMinor INTEGER NULL,
    RetailMinor INTEGER NOT NULL DEFAULT 0,
    NewCategories TEXT NOT NULL DEFAULT '',
    ProblemsText TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS IX_ProductImports_CreatedAtUtc ON ProductImports(CreatedAtUtc);

CREATE INDEX IF NOT EXISTS IX_Sales_CreatedAtUtc ON Sales(CreatedAtUtc);
CREATE INDEX IF NOT EXISTS IX_Sales_CustomerId ON Sales(CustomerId);
CREATE INDEX IF NOT EXISTS IX_ReturnReceipts_SaleId ON ReturnReceipts(SaleId);
CREATE INDEX IF NOT EXISTS IX_CashMovements_ShiftId ON CashMovements(CashShiftId);

INSERT OR IGNORE INTO Warehouses (Id, Code, NameRu, NameAz, IsDefault, IsActive)
VALUES (1, 'MAIN', 'Основной склад', 'Əsas anbar', 1, 1);

CREATE TRIGGER IF NOT EXISTS TR_Audit_ProductInsert AFTER INSERT ON Products
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'ProductSaved','Product',NEW.Id,NEW.Sku,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_ProductPrice AFTER UPDATE OF RetailPriceMinor, WholesalePriceMinor ON Products
WHEN OLD.RetailPriceMinor<>NEW.RetailPriceMinor OR OLD.WholesalePriceMinor<>NEW.WholesalePriceMinor
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'ProductPriceChanged','Product',NEW.Id,NEW.Sku,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_ProductUpdate AFTER UPDATE ON Products
WHEN OLD.RetailPriceMinor=NEW.RetailPriceMinor AND OLD.WholesalePriceMinor=NEW.WholesalePriceMinor
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'ProductSaved','Product',NEW.Id,NEW.Sku,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_Sale AFTER INSERT ON Sales
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'SaleCompleted','Sale',NEW.Id,NEW.ReceiptNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_Return AFTER INSERT ON ReturnReceipts
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'ReturnCompleted','Return',NEW.Id,NEW.ReturnNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_Purchase AFTER INSERT ON PurchaseReceipts
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'PurchasePosted','Purchase',NEW.Id,NEW.DocumentNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_ShiftOpen AFTER INSERT ON CashShifts
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'CashShiftOpened','CashShift',NEW.Id,NEW.ShiftNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_ShiftClose AFTER UPDATE OF Status ON CashShifts
WHEN OLD.Status='Open' AND NEW.Status='Closed'
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'CashShiftClosed','CashShift',NEW.Id,NEW.ShiftNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_InventoryComplete AFTER UPDATE OF Status ON InventorySessions
WHEN OLD.Status<>'Completed' AND NEW.Status='Completed'
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'InventoryCompleted','Inventory',NEW.Id,NEW.SessionNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_Transfer AFTER INSERT ON StockTransfers
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'TransferPosted','Transfer',NEW.Id,NEW.TransferNumber,CURRENT_TIMESTAMP);
END;

CREATE TRIGGER IF NOT EXISTS TR_Audit_BonusSpend AFTER INSERT ON BonusTransactions
WHEN NEW.ReasonCode = 'Spend'
BEGIN
    INSERT INTO AuditLog(UserId,ActionCode,EntityType,EntityId,Details,CreatedAtUtc)
    VALUES(CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key='session.currentUserId' LIMIT 1),'') AS INTEGER),
           'BonusUsed','Customer',NEW.CustomerId,NEW.ReferenceNumber,CURRENT_TIMESTAMP);
END;
""";
        // Each trigger takes its user id from the AppSettings key session.currentUserId, with an
        // empty string turned into NULL by NULLIF. A product update whose retail or wholesale
        // price differs logs ProductPriceChanged; any other update logs ProductSaved. Because of
        // IF NOT EXISTS, editing a trigger body here does not replace a trigger already present in
        // an older database.
        command.ExecuteNonQuery();
        // These columns also appear in the CREATE TABLE text, so on fresh files the calls do
        // nothing. On older tables, existing rows take the constant default, e.g.
        // WholesaleMinQuantity 5 for products and PaymentStatus 'Paid' for purchase receipts.
        EnsureColumn(connection, transaction, "Suppliers", "ContactPerson", "TEXT NULL");
        EnsureColumn(connection, transaction, "Suppliers", "WhatsApp", "TEXT NULL");
        EnsureColumn(connection, transaction, "Suppliers", "Notes", "TEXT NULL");
        EnsureColumn(connection, transaction, "Customers", "WhatsApp", "TEXT NULL");
        EnsureColumn(connection, transaction, "Customers", "BonusPoints", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Customers", "DebtMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Customers", "Notes", "TEXT NULL");
        // SQLite's ALTER TABLE ADD COLUMN rejects a CURRENT_TIMESTAMP default and a NOT NULL
        // column without a non-null default. Older databases therefore get this column as
        // nullable, and their existing rows read NULL.
        EnsureColumn(connection, transaction, "Customers", "UpdatedAtUtc", "TEXT NULL");
        EnsureColumn(connection, transaction, "Customers", "PriceMode", "TEXT NOT NULL DEFAULT 'Retail'");
        EnsureColumn(connection, transaction, "Products", "WholesaleMinQuantity", "INTEGER NOT NULL DEFAULT 5");
        EnsureColumn(connection, transaction, "Sales", "WarehouseId", "INTEGER NULL");
        EnsureColumn(connection, transaction, "PurchaseReceipts", "PaidMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "PurchaseReceipts", "PaymentStatus", "TEXT NOT NULL DEFAULT 'Paid'");
        EnsureColumn(connection, transaction, "Sales", "CashShiftId", "INTEGER NULL");
        EnsureColumn(connection, transaction, "Sales", "ReturnedMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "SaleItems", "ReturnedQuantity", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Sales", "CustomerDiscountMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Sales", "PromotionDiscountMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Sales", "PromotionId", "INTEGER NULL");
        EnsureColumn(connection, transaction, "Sales", "PromoCode", "TEXT NULL");
        EnsureColumn(connection, transaction, "Sales", "BonusUsedPoints", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Sales", "BonusEarnedPoints", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "SaleItems", "UnitCostMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "ReturnReceipts", "DebtOffsetMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "AppUsers", "MustChangePinAtLogin", "INTEGER NOT NULL DEFAULT 0");
        // Must come before the cost backfill below, which reads and writes this column.
        EnsureColumn(connection, transaction, "Products", "CostPriceMinor", "INTEGER NOT NULL DEFAULT 0");
        // With foreign keys on, SQLite allows ADD COLUMN with REFERENCES only when the default is
        // NULL. These columns declare no default, so existing rows get NULL.
        EnsureColumn(connection, transaction, "Sales", "UserId", "INTEGER NULL REFERENCES AppUsers(Id)");
        EnsureColumn(connection, transaction, "ReturnReceipts", "UserId", "INTEGER NULL REFERENCES AppUsers(Id)");
        EnsureColumn(connection, transaction, "CashShifts", "OpenedByUserId", "INTEGER NULL REFERENCES AppUsers(Id)");
        EnsureColumn(connection, transaction, "CashShifts", "ClosedByUserId", "INTEGER NULL REFERENCES AppUsers(Id)");
        // Backfill, naturally idempotent: products bought before the cost
        // column existed take their cost from the latest purchase, so profit
        // is right from the start instead of waiting for the next restock.
        using (var backfill = connection.CreateCommand())
        {
            backfill.Transaction = transaction;
            // Uses the highest-Id purchase line whose cost is above zero, e.g. lines costing 0,
            // 450 and 500 in Id order give 500. Products that already have a non-zero cost are
            // left alone. The IX_Sales_UserId index is created here because Sales.UserId exists
            // only after the EnsureColumn above.
            backfill.CommandText = """
-- Products without a cost take it from their latest purchase with a cost.
UPDATE Products
SET CostPriceMinor = (SELECT pri.UnitCostMinor FROM PurchaseReceiptItems pri
                      WHERE pri.ProductId = Products.Id AND pri.UnitCostMinor > 0 ORDER BY pri.Id DESC LIMIT 1)
WHERE CostPriceMinor = 0
  AND EXISTS (SELECT 1 FROM PurchaseReceiptItems pri
              WHERE pri.ProductId = Products.Id AND pri.UnitCostMinor > 0);

CREATE INDEX IF NOT EXISTS IX_Sales_UserId ON Sales(UserId);
""";
            backfill.ExecuteNonQuery();
        }

        using (var ledgerCommand = connection.CreateCommand())
        {
            ledgerCommand.Transaction = transaction;
            // The opening-balance insert copies any non-zero DebtMinor, positive or negative, for
            // customers with no ledger rows. For example, a debt of 2500 with no rows becomes one
            // Adjustment of 2500; on the next run that customer already has a row and is skipped.
            ledgerCommand.CommandText = """
CREATE TABLE IF NOT EXISTS CustomerDebtTransactions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CustomerId INTEGER NOT NULL,
    SaleId INTEGER NULL,
    ReturnReceiptId INTEGER NULL,
    TypeCode TEXT NOT NULL,
    AmountMinor INTEGER NOT NULL,
    PaymentMethod TEXT NULL,
    CashShiftId INTEGER NULL,
    Notes TEXT NULL,
    CreatedAtUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (CustomerId) REFERENCES Customers(Id)
);

CREATE INDEX IF NOT EXISTS IX_CustomerDebtTransactions_Customer
    ON CustomerDebtTransactions(CustomerId, Id);

-- Debts entered before the ledger existed become an opening balance.
INSERT INTO CustomerDebtTransactions (CustomerId, TypeCode, AmountMinor, Notes, CreatedAtUtc)
SELECT c.Id, 'Adjustment', c.DebtMinor, 'Opening balance', CURRENT_TIMESTAMP
FROM Customers c
WHERE c.DebtMinor <> 0
  AND NOT EXISTS (SELECT 1 FROM CustomerDebtTransactions t WHERE t.CustomerId = c.Id);
""";
            ledgerCommand.ExecuteNonQuery();
        }

        // Both columns are added before the index below, which covers Category.
        EnsureColumn(connection, transaction, "CashMovements", "Category", "TEXT NULL");
        EnsureColumn(connection, transaction, "CashMovements", "CreatedByUserId", "INTEGER NULL REFERENCES AppUsers(Id)");
        using (var catCommand = connection.CreateCommand())
        {
            catCommand.Transaction = transaction;
            catCommand.CommandText = "CREATE INDEX IF NOT EXISTS IX_CashMovements_Category ON CashMovements(MovementType, Category);";
            catCommand.ExecuteNonQuery();
        }

        // Supplier link on products — enables filtering and supplier reports.
        EnsureColumn(connection, transaction, "Products", "SupplierId", "INTEGER NULL REFERENCES Suppliers(Id)");
        // The index is built only after the SupplierId column exists, and
        // BackfillProductSuppliers, called later in Initialize, depends on the same column.
        using (var supCommand = connection.CreateCommand())
        {
            supCommand.Transaction = transaction;
            supCommand.CommandText = "CREATE INDEX IF NOT EXISTS IX_Products_Supplier ON Products(SupplierId);";
            supCommand.ExecuteNonQuery();
        }
        // Where the money left from — for the cash-drawer balance.
        EnsureColumn(connection, transaction, "CashMovements", "PaymentMethod", "TEXT NOT NULL DEFAULT 'Cash'");
    }

    private static void EnsureColumn(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        var exists = false;
        using (var inspect = connection.CreateCommand())
        {
            // Reads inside the same transaction, so a column added by an earlier call in this run
            // is already visible.
            inspect.Transaction = transaction;
            inspect.CommandText = $"PRAGMA table_info({tableName});";
            using var reader = inspect.ExecuteReader();
            while (reader.Read())
            {
                // table_info returns the columns cid, name, type, notnull, dflt_value and pk, so
                // ordinal 1 is the name. The comparison ignores case because SQLite treats column
                // names that way.
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (exists)
            return;

        using var alter = connection.CreateCommand();
        alter.Transaction = transaction;
        // For example, ("Sales", "PromoCode", "TEXT NULL") produces ALTER TABLE Sales ADD COLUMN
        // PromoCode TEXT NULL;.
        alter.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Set once in the constructor; every connection is opened from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Read without the lock on Initialize's fast path, but written only under _initializeLock, and
    /// set to true only after a committed migration.
    /// </summary>
    private bool _initialized;
}
