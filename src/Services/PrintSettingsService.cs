/*
 * Exposes the receipt printer, paper width and auto-print flag as properties that read and write
 * the settings table directly. It also lists the printers installed on the local print server.
 */
using System;
using System.Printing;
using System.Collections.Generic;
using System.Linq;
using QuaneZa.Data;

namespace QuaneZa.Services;

public sealed class PrintSettingsService
{
    public static PrintSettingsService Instance { get; } = new();

    private readonly AppSettingsRepository _settings = new(DatabaseService.Instance);

    public string PrinterName
    {
        get => _settings.Get("print.receipt.printer", "");
        // A null name is saved as an empty string, which is also the default when nothing is
        // stored.
        set => _settings.Set("print.receipt.printer", value ?? string.Empty);
    }

    public int ReceiptWidthMm
    {
        // Width is forced to 58 or 80 on both read and write, so storing 76 saves 80, and any
        // stored value other than 58 reads as 80.
        get => _settings.GetInt("print.receipt.width", 80) == 58 ? 58 : 80;
        set => _settings.SetInt("print.receipt.width", value == 58 ? 58 : 80);
    }

    public bool AutoPrintReceipt
    {
        get => _settings.GetBool("print.receipt.auto", false);
        set => _settings.SetBool("print.receipt.auto", value);
    }

    public IReadOnlyList<string> GetInstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Blank queue names are dropped, and the rest are de-duplicated ignoring case and
            // sorted. Any failure talking to the print server yields an empty list.
            return server.GetPrintQueues()
                .Select(queue => queue.FullName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }
}
