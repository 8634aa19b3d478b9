/*
 * Load returns null before anything is saved. A fresh store over the same database file reads back
 * settings equal to those saved, so they live in the file, not in the store object.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;

namespace TaskbarTimesheet.Data.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SettingsSavedComeBackAndNoneSavedIsNull()
    {
        using var temp = new Temp();
        var store = new SettingsStore(temp.Database());
        Assert.Null(store.Load());

        var settings = new TrackingSettings { ShareFolder = "/share", InvoicePrefix = "INV", InvoiceStart = 7 };
        store.Save(settings);

        Assert.Equal(settings, new SettingsStore(temp.Database()).Load());
    }
}
