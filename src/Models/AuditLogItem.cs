/*
 * Represents one audit log entry for display: who did which action to which entity and when, with
 * a local-time date string and a localized action name.
 */
using System;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class AuditLogItem
{
    public long Id { get; init; }
    public DateTime CreatedAt { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string ActionCode { get; init; } = string.Empty;
    public string EntityType { get; init; } = string.Empty;
    public long? EntityId { get; init; }
    public string Details { get; init; } = string.Empty;
    /// <summary>
    /// ToLocalTime treats a CreatedAt of unspecified kind as UTC, so the stored value is expected
    /// in UTC.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Maps each known action code to a localization key. Any code not listed here, including an
    /// empty one, falls back to the generic Audit.ActionOther text, so a new action code needs its
    /// own entry here and a matching resource key. The cash shift codes map to keys without the
    /// Cash prefix.
    /// </summary>
    public string ActionName => QuaneZa.Services.LocalizationService.Get(ActionCode switch
    {
        "Login" => "Audit.ActionLogin",
        "LoginFailed" => "Audit.ActionLoginFailed",
        "AutoLock" => "Audit.ActionAutoLock",
        "UnlockSuccess" => "Audit.ActionUnlockSuccess",
        "UnlockFailed" => "Audit.ActionUnlockFailed",
        "TaskCreated" => "Audit.ActionTaskCreated",
        "TaskCompleted" => "Audit.ActionTaskCompleted",
        "TaskReopened" => "Audit.ActionTaskReopened",
        "SecuritySettingsChanged" => "Audit.ActionSecuritySettingsChanged",
        "FirstRunCompleted" => "Audit.ActionFirstRunCompleted",
        "UpdatePrepared" => "Audit.ActionUpdatePrepared",
        "ProductPriceChanged" => "Audit.ActionProductPriceChanged",
        "ProductSaved" => "Audit.ActionProductSaved",
        "SaleCompleted" => "Audit.ActionSaleCompleted",
        "ReturnCompleted" => "Audit.ActionReturnCompleted",
        "PurchasePosted" => "Audit.ActionPurchasePosted",
        "PurchaseCostChanged" => "Audit.ActionPurchaseCostChanged",
        "ProductsImported" => "Audit.ActionProductsImported",
        "PermissionChanged" => "Audit.ActionPermissionChanged",
        "PermissionsReset" => "Audit.ActionPermissionsReset",
        "CashShiftOpened" => "Audit.ActionShiftOpened",
        "CashShiftClosed" => "Audit.ActionShiftClosed",
        "InventoryCompleted" => "Audit.ActionInventoryCompleted",
        "TransferPosted" => "Audit.ActionTransferPosted",
        "PromotionSaved" => "Audit.ActionPromotionSaved",
        "BonusUsed" => "Audit.ActionBonusUsed",
        _ => "Audit.ActionOther"
    });
}
