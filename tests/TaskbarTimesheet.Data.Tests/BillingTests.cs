/*
 * Drives BillingRepository on temp databases. The tests cover project and tag rates, billing days
 * against an invoice, voiding, and how the next invoice number is derived from the numbers already
 * made.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class BillingTests
{
    private static readonly Guid Project = Guid.NewGuid();

    [Fact]
    public void RatesBilledDaysAndInvoicesAreKept()
    {
        using var temp = new Temp();
        var billing = new BillingRepository(temp.Database());
        var acme = new TagRef("Client", "Acme");
        var invoice = new Invoice("INV0001", "Acme", Day, Day.AddDays(1), 640.5m, At(12));

        billing.SetProject(new ProjectBilling(Project, true, 80m));
        billing.SetTagRate(acme, 95m);
        billing.SetTagRate(new TagRef("Client", "Other"), 10m);
        // Setting a tag's rate to null removes it, so only Acme's rate is expected back.
        billing.SetTagRate(new TagRef("Client", "Other"), null);
        billing.MarkBilled([new BilledDay(Day, Project, "INV0001"), new BilledDay(Day.AddDays(1), Project, "INV0001")], invoice);
        // Unbill removes only the second day; the invoice itself and its first day stay.
        billing.Unbill([(Day.AddDays(1), Project)]);
        billing.SetInvoiceFile("INV0001", "/invoices/INV0001.pdf");

        Assert.Equal([new ProjectBilling(Project, true, 80m)], billing.Projects());
        Assert.Equal([new TagRate(acme, 95m)], billing.TagRates());
        Assert.Equal([new BilledDay(Day, Project, "INV0001")], billing.Billed(Day, Day.AddDays(1)));
        Assert.Equal([new InvoiceRecord(invoice, false, "/invoices/INV0001.pdf")], billing.Invoices());
        // With INV0001 on record and start 1, the next number is one higher, zero-padded to four
        // digits.
        Assert.Equal("INV0002", billing.NextInvoiceNumber("INV", 1));
    }

    [Fact]
    public void VoidFreesItsDaysAndItsNumberStillCounts()
    {
        using var temp = new Temp();
        var billing = new BillingRepository(temp.Database());
        billing.MarkBilled([new BilledDay(Day, Project, "INV0007")], new Invoice("INV0007", "Acme", Day, Day, 1m, At(12)));

        // Voiding removes the invoice's billed days but keeps the invoice, now marked voided.
        billing.Void("INV0007", At(13));

        Assert.Empty(billing.Billed(Day, Day));
        Assert.True(Assert.Single(billing.Invoices()).Voided);
        // The voided INV0007 still counts, so the next number is INV0008 and not INV0001.
        Assert.Equal("INV0008", billing.NextInvoiceNumber("INV", 1));
    }

    [Fact]
    public void NextInvoiceNumberIgnoresPrefixCaseAndOtherSuffixesAndClampsTheStart()
    {
        using var temp = new Temp();
        var billing = new BillingRepository(temp.Database());
        foreach (var number in new[] { "INV0012", "INV-99", "INVX" })
        {
            // An empty day list records only the invoice.
            billing.MarkBilled([], new Invoice(number, "Acme", Day, Day, 1m, At(12)));
        }

        // The prefix matches regardless of case, and INV-99 and INVX are skipped because their
        // suffixes are not plain digits. The highest number is therefore 12, and the result uses
        // the caller's lowercase prefix: inv0013.
        Assert.Equal("inv0013", billing.NextInvoiceNumber("inv", 1));
        // No Q invoices exist, and a start below 1 is clamped to 1, giving Q0001.
        Assert.Equal("Q0001", billing.NextInvoiceNumber("Q", -5));
        // With nothing higher on record, the start itself is used: 20 gives Q0020.
        Assert.Equal("Q0020", billing.NextInvoiceNumber("Q", 20));
    }
}
