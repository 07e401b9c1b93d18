using System.ComponentModel;
using System.Runtime.CompilerServices;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.ViewModels;

/// <summary>
/// One app as the window's lists show it: the catalog entry with its local install and licence.
/// </summary>
public sealed class AppItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The window's category filter text that means every category.
    /// </summary>
    private const string AllCategories = "Všechny kategorie";

    public AppItemViewModel(LauncherApplication catalog, InstalledAppRecord? installed, LicenseRecord? license)
    {
        Catalog = catalog;
        Installed = installed;
        License = license;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LauncherApplication Catalog { get; }
    public InstalledAppRecord? Installed { get; private set; }
    public LicenseRecord? License { get; private set; }
    public string Name => Catalog.Name;
    public string Category => Catalog.Category;
    public bool IsBusy { get; private set; }

    /// <summary>
    /// What a running install or licence call is doing, empty when idle.
    /// </summary>
    public string BusyText { get; private set; } = "";

    public bool RequiresLicense => Catalog.LicenseMode.Equals("licensed", StringComparison.OrdinalIgnoreCase);

    public bool CanStartTrial => RequiresLicense && License is null && Catalog.TrialDays > 0 && !IsBusy;

    public string LicenseSummary
    {
        get
        {
            if (!RequiresLicense) return "Zdarma";
            if (License is null)
                return Catalog.TrialDays > 0 ? $"Vyžaduje licenci · trial {Catalog.TrialDays} dní" : "Vyžaduje licenci";
            if (License.IsTrial) return $"Trial do {License.TrialEndsAt:dd.MM.yyyy}";
            return License.ValidUntil is null ? "Licence aktivní" : $"Licence aktivní do {License.ValidUntil:dd.MM.yyyy}";
        }
    }

    /// <summary>
    /// An empty search matches every app; otherwise the name or category must contain it, in any
    /// letter case. The category must equal the app's, unless it is the window's "all" text.
    /// </summary>
    public bool Matches(string search, string category)
    {
        var term = search.Trim();
        var matchesSearch = term.Length == 0
                            || Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                            || (Category ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase);
        var matchesCategory = string.IsNullOrWhiteSpace(category)
                              || category.Equals(AllCategories, StringComparison.CurrentCultureIgnoreCase)
                              || (Category ?? "").Trim().Equals(category.Trim(), StringComparison.CurrentCultureIgnoreCase);
        return matchesSearch && matchesCategory;
    }

    public void SetBusy(bool busy, string text)
    {
        IsBusy = busy;
        BusyText = text;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(BusyText));
        OnPropertyChanged(nameof(CanStartTrial));
    }

    public void SetProgress(double percent, string text)
    {
        BusyText = $"{percent:0} % · {text}";
        OnPropertyChanged(nameof(BusyText));
    }

    public void UpdateInstalled(InstalledAppRecord? record)
    {
        Installed = record;
        OnPropertyChanged(nameof(Installed));
    }

    public void UpdateLicense(LicenseRecord? license)
    {
        License = license;
        OnPropertyChanged(nameof(License));
        OnPropertyChanged(nameof(LicenseSummary));
        OnPropertyChanged(nameof(CanStartTrial));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
