/*
 * Tests how the licence summary and trial availability follow the licence state: free, licensed
 * without a licence, trial and paid. It also tests that the updates raise PropertyChanged for the
 * list.
 */
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.ViewModels;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

public sealed class AppItemViewModelTests
{
    [Fact]
    public void LicenceSummaryAndTrial_FollowTheLicenceState_AndNotifyTheList()
    {
        Assert.Equal("Zdarma", new AppItemViewModel(new LauncherApplication { LicenseMode = "free", TrialDays = 14 }, null, null).LicenseSummary);

        // "Licensed" with a capital letter still counts as licensed, because the mode comparison
        // ignores case.
        var vm = new AppItemViewModel(new LauncherApplication { LicenseMode = "Licensed", TrialDays = 14 }, null, null);
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        Assert.Equal("Vyžaduje licenci · trial 14 dní", vm.LicenseSummary);
        Assert.True(vm.CanStartTrial);

        // While busy, no trial can start, even though every other condition holds.
        vm.SetBusy(true, "Spouštím trial…");
        Assert.False(vm.CanStartTrial);
        Assert.Equal("Spouštím trial…", vm.BusyText);
        vm.SetBusy(false, "");

        // Once a licence exists, the trial is no longer offered, and the end date is shown as
        // day.month.year.
        vm.UpdateLicense(new LicenseRecord { LicenseKind = "trial", TrialEndsAt = new DateTimeOffset(2026, 12, 27, 12, 0, 0, TimeSpan.Zero) });
        Assert.Equal("Trial do 27.12.2026", vm.LicenseSummary);
        Assert.False(vm.CanStartTrial);
        Assert.Contains(nameof(AppItemViewModel.LicenseSummary), changed);

        // A paid licence with no ValidUntil shows no end date.
        vm.UpdateLicense(new LicenseRecord { LicenseKind = "paid" });
        Assert.Equal("Licence aktivní", vm.LicenseSummary);
    }
}
