/*
 * Integration tests for cash shifts and customer debt payments on the shared database. Only one
 * shift may be open at a time, so the tests call CloseShift or Shift first to get a known state.
 * The asserts trace opening cash through deposits, withdrawals, expenses and payments to the
 * expected cash at closing.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using Xunit;
using static QuaneZa.Tests.Seed;

namespace QuaneZa.Tests;

/// <summary>Cash shifts, their reports, and customer debts paid into the drawer.</summary>
public class CashTests
{
    private static readonly CashShiftRepository Shifts = new(Db);

    [Fact]
    public void Shift_opens_takes_deposit_withdrawal_and_expense_and_closes_with_the_expected_cash()
    {
        CloseShift();
        var id = Shifts.Open(100m);
        // A second Open while one shift is open is refused.
        Refused("SHIFT_ALREADY_OPEN", () => Shifts.Open(5m));
        Shifts.AddMovement(id, "Deposit", 50m, "change", "Rent");
        Shifts.AddMovement(id, "Withdrawal", 30m, "bank", null);
        Shifts.AddMovement(id, "Expense", 20m, " water ", "utilities");

        var movements = Shifts.GetMovements(id);
        Assert.Equal(3, movements.Count);
        // Movements come back newest first, so index 0 is the expense. Its category is capitalised
        // and its notes trimmed.
        Assert.Equal("Utilities", movements[0].Category);
        Assert.Equal("water", movements[0].Notes);
        Assert.Equal("", movements[2].Category); // deposits carry no category
        var closed = Shifts.Close(id, 95m)!;
        Assert.Equal("Closed", closed.Status);
        // Expected cash is 100 + 50 − 30 − 20 = 100; the counted 95 becomes the last closed
        // balance.
        Assert.Equal(100m, closed.ExpectedCash);
        Assert.Equal(95m, Shifts.GetLastClosedBalance());
        Assert.Null(Shifts.GetOpenShiftId());
        Refused("SHIFT_NOT_OPEN", () => Shifts.Close(id, 1m));
    }

    [Fact]
    public void Outgoing_movement_may_not_overdraw_the_drawer_or_a_card()
    {
        CloseShift();
        var id = Shifts.Open(10m);
        // With 10 opening cash, an expense of 10.01 overdraws the drawer, and a card withdrawal
        // fails because Card1 holds nothing. A withdrawal of exactly 10 is allowed and leaves 0.
        Refused("INSUFFICIENT_FUNDS", () => Shifts.AddMovement(id, "Expense", 10.01m, "", "Other"));
        Refused("INSUFFICIENT_FUNDS", () => Shifts.AddMovement(id, "Withdrawal", 1m, "", null, "Card1"));
        Refused("AMOUNT_REQUIRED", () => Shifts.AddMovement(id, "Deposit", 0m, ""));
        Refused("INVALID_MOVEMENT_TYPE", () => Shifts.AddMovement(id, "Gift", 1m, ""));
        Shifts.AddMovement(id, "Withdrawal", 10m, "", null);
        Assert.Equal(0m, Shifts.GetSummary(id)!.ExpectedCash);
    }

    [Fact]
    public void Expense_and_shift_reports_list_todays_movements_and_shifts()
    {
        CloseShift();
        var id = Shifts.Open(40m);
        var note = "rent " + Tag();
        Shifts.AddMovement(id, "Expense", 12.5m, note, "Rent");
        Shifts.Close(id, 30m);
        var from = DateTime.Now.Date;

        var movement = Shifts.GetMovementsReport(from, from.AddDays(1)).Single(x => x.Notes == note);
        var shift = Shifts.GetShiftsReport(from, from.AddDays(1)).Single(x => x.Id == id);

        Assert.Equal(("Expense", "Rent", 12.5m), (movement.MovementType, movement.Category, movement.Amount));
        Assert.Equal(shift.ShiftNumber, movement.ShiftNumber);
        // Expected cash is 40 − 12.5 = 27.5; a count of 30 gives a difference of +2.5, the closing
        // cash minus the expected cash.
        Assert.Equal((40m, 27.5m, 30m, 2.5m), (shift.OpeningCash, shift.ExpectedCash!.Value, shift.ClosingCash!.Value, shift.Difference!.Value));
        // The date range is applied, so a window three to two days back does not include today's
        // movement.
        Assert.DoesNotContain(Shifts.GetMovementsReport(from.AddDays(-3), from.AddDays(-2)), x => x.Notes == note);
    }

    [Fact]
    public void Customer_is_saved_and_pays_debt_into_the_open_shift()
    {
        var shiftId = Shift();
        var repository = new CustomerRepository(Db);
        var customer = Customer(debt: 50m);
        customer.Phone = "+994 50 " + Tag();
        repository.Save(customer, originalDebt: 50m);
        var cashBefore = Shifts.GetSummary(shiftId)!.ExpectedCash;

        // A cash payment of 20 lowers the debt from 50 to 30 and raises the drawer's expected cash
        // by 20. The history records it as −20, newest first.
        new CustomerDebtRepository(Db).AddPayment(customer.Id, 20m, "Cash", "part");

        Assert.Equal(30m, new CustomerDebtRepository(Db).GetDebt(customer.Id));
        Assert.Equal(customer.Phone, repository.GetAll(customer.Phone).Single().Phone);
        Assert.Equal(cashBefore + 20m, Shifts.GetSummary(shiftId)!.ExpectedCash);
        var history = new CustomerDebtRepository(Db).GetHistory(customer.Id);
        Assert.Equal(("Payment", -20m, "Cash"), (history[0].TypeCode, history[0].Amount, history[0].PaymentMethod));
        Assert.Equal(("Adjustment", 50m), (history[1].TypeCode, history[1].Amount));
    }

    [Fact]
    public void Debt_payment_is_refused_above_the_debt_by_bad_method_or_without_a_shift_and_edits_are_logged()
    {
        var repository = new CustomerRepository(Db);
        var debts = new CustomerDebtRepository(Db);
        var customer = Customer(debt: 10m);
        Shift();
        // Each refusal leaves the debt at 10: paying more than the debt, paying by the Debt
        // method, paying zero, and paying with no open shift.
        Refused("PAYMENT_EXCEEDS_DEBT", () => debts.AddPayment(customer.Id, 10.01m, "Cash", ""));
        Refused("INVALID_PAYMENT_METHOD", () => debts.AddPayment(customer.Id, 1m, "Debt", ""));
        Refused("INVALID_AMOUNT", () => debts.AddPayment(customer.Id, 0m, "Cash", ""));
        CloseShift();
        Refused("SHIFT_NOT_OPEN", () => debts.AddPayment(customer.Id, 1m, "Card1", ""));
        Assert.Equal(10m, debts.GetDebt(customer.Id));

        // A manual correction on the form writes its difference to the history.
        customer.Debt = 4m;
        repository.Save(customer, originalDebt: 10m);
        Assert.Equal(4m, debts.GetDebt(customer.Id));
        // Saving a debt changed from 10 to 4 logs the difference, −6, as the newest history entry.
        Assert.Equal(-6m, debts.GetHistory(customer.Id)[0].Amount);
        Refused("NAME_REQUIRED", () => repository.Save(new CustomerItem { Name = " " }));
    }
}
