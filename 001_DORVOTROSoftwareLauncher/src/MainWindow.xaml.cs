/*
 * Runs the launcher's main window. On first activation it loads settings, the account session and
 * the machine fingerprint, shows the cached catalog and installed state, and then fetches the
 * online catalog. Catalog entries and local installs are merged into _allApps, and the installed
 * list and the filtered catalog list are rebuilt from it whenever data, search text or category
 * change. Row buttons find their AppItemViewModel through the sender's DataContext and pass
 * install, update, repair, launch, license, trial and uninstall work to the services, which all
 * share one storage instance. Every outcome is reported in one message bar. Account login and
 * refresh turn purchased entitlements into paid licenses.
 */
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using DORVOTRO.Software.Launcher.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;

namespace DORVOTRO.Software.Launcher;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The three services below are built in the constructor because each needs the _storage
    /// instance created by its field initializer, so all of them read and write the same stored
    /// data.
    /// </summary>
    private readonly InstallationService _installer;
    private readonly SelfUpdateService _selfUpdateService;
    private readonly CatalogService _catalogService;
    /// <summary>
    /// Bound as ItemsSource in the constructor and refilled in place by RefreshVisibleCollections,
    /// never replaced, so the list bindings stay attached.
    /// </summary>
    private readonly ObservableCollection<AppItemViewModel> _installedApps = [];
    private readonly ObservableCollection<AppItemViewModel> _catalogApps = [];
    /// <summary>
    /// Master list of every row: one per catalog app plus one placeholder per local install the
    /// catalog lacks. ApplyCatalogAndState rebuilds it, and the visible collections are filtered
    /// from it.
    /// </summary>
    private readonly List<AppItemViewModel> _allApps = [];
    private readonly LauncherStorage _storage = new();
    private readonly DesktopShortcutService _shortcutService = new();
    private readonly AccountService _accountService = new();
    /// <summary>
    /// Holds defaults until MainWindow_Activated replaces it with the stored settings; channel,
    /// machine id and toggles are read from here at each use.
    /// </summary>
    private LauncherSettings _settings = new();
    /// <summary>
    /// Null when no account is stored or after logout or an expired refresh. Account methods return
    /// early while it is null.
    /// </summary>
    private LauncherAccountSession? _accountSession;
    /// <summary>
    /// Current category filter. It equals AllCategories when no category is chosen and is reset to
    /// it when the chosen category disappears from the data.
    /// </summary>
    private string _selectedCategory = AllCategories;
    /// <summary>
    /// Set for the duration of LoadCatalogAsync so a second call made meanwhile (refresh button,
    /// settings save) returns at once instead of running in parallel.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while RebuildCategoryFilter reassigns the combo's items and index, so
    /// CategoryComboBox_SelectionChanged ignores those programmatic selection events.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// First entry of the category combo. Passed to Matches as the category when no specific one is
    /// selected.
    /// </summary>
    private const string AllCategories = "Všechny kategorie";
    /// <summary>
    /// Set by ConfigureWindow. UpdateTitleBarInsets does nothing while it is still null.
    /// </summary>
    private AppWindow? _appWindow;

    public MainWindow()
    {
        // Must run first: it creates the named controls (lists, title bar, navigation) used in the
        // rest of the constructor.
        InitializeComponent();
        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)));
        // The icon is looked up in an Assets folder beside the executable, not in the current
        // working directory.
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "DORVOTROLauncher.ico");
        appWindow.SetIcon(iconPath);
        // All three services get the same LauncherStorage, so state and caches written by one are
        // seen by the others.
        _installer = new InstallationService(_storage);
        _selfUpdateService = new SelfUpdateService(_storage);
        _catalogService = new CatalogService(_storage);

        InstalledAppsList.ItemsSource = _installedApps;
        CatalogAppsList.ItemsSource = _catalogApps;

        // Content is drawn into the title bar area; SetTitleBar makes AppTitleBar the drag region,
        // and its Loaded and SizeChanged handlers keep the caption-button padding correct.
        ExtendsContentIntoTitleBar = true;
        ConfigureWindow();
        AppTitleBar.Loaded += AppTitleBar_Loaded;
        AppTitleBar.SizeChanged += AppTitleBar_SizeChanged;
        SetTitleBar(AppTitleBar);

        // Start on the installed-apps page.
        MainNavigation.SelectedItem = InstalledNavigationItem;
        // The async startup work is deferred to the first Activated event because a constructor
        // can't await. The handler unsubscribes itself so it runs only once.
        Activated += MainWindow_Activated;
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Activated fires every time the window regains focus, so removing the handler first keeps
        // startup from running again.
        Activated -= MainWindow_Activated;
        // Records this install location and writes a startup entry to the launcher log before any
        // settings are read.
        LauncherRegistrationService.RegisterCurrentInstall();
        LauncherLog.Write($"Launcher started: version={LauncherConstants.Version}, " +
            $"path={AppContext.BaseDirectory}");

        _settings = await _storage.LoadSettingsAsync();
        _accountSession = await _storage.LoadAccountAsync();

        // The machine id is recomputed on every start and saved only when it differs by ordinal
        // comparison. LicenseService and login use _settings.MachineId, so they always get the
        // current fingerprint.
        var fingerprint = MachineFingerprint.CreateMachineId();
        if (!_settings.MachineId.Equals(fingerprint, StringComparison.Ordinal))
        {
            _settings.MachineId = fingerprint;
            await _storage.SaveSettingsAsync(_settings);
        }

        // Order matters: theme and settings controls first, then the fast local view, then the
        // online catalog. The account refresh starts after the catalog load so
        // SyncPurchasedLicensesAsync can match entitlements against a populated _allApps.
        ApplyTheme(_settings.Theme);
        LoadSettingsControls();
        UpdateAccountControls();
        await LoadLocalContentAsync();
        // Fire-and-forget; CheckForLauncherUpdateAsync catches its own exceptions, so the
        // discarded task does not fault unobserved.
        if (_settings.CheckLauncherUpdatesOnStart) _ = CheckForLauncherUpdateAfterStartupAsync();
        await LoadCatalogAsync();
        // Runs silently: it shows no message bar on success or failure.
        if (_accountSession is not null) _ = RefreshAccountAndLicensesAsync(silent: true);
    }

    private void ConfigureWindow()
    {
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        _appWindow = AppWindow.GetFromWindowId(windowId);
        // Sets the initial window size to 1320 × 820 in pixels.
        _appWindow.Resize(new Windows.Graphics.SizeInt32(1320, 820));
        _appWindow.Title = "DORVOTRO Software";

        // The standard title-bar height is applied only where the system supports title-bar
        // customization.
        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            _appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        }
    }

    private void AppTitleBar_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateTitleBarInsets();
    }

    private void AppTitleBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTitleBarInsets();
    }

    private void UpdateTitleBarInsets()
    {
        // Returns early before the window is configured or before the title bar is in the visual
        // tree; the Loaded or SizeChanged events call this again later.
        if (!ExtendsContentIntoTitleBar || _appWindow is null || AppTitleBar.XamlRoot is null)
        {
            return;
        }

        // LeftInset and RightInset are in physical pixels, and grid columns use effective pixels,
        // so they are divided by the display scale. For example, a 276 px right inset at scale 1.5
        // becomes a 184-wide column.
        var scale = AppTitleBar.XamlRoot.RasterizationScale;
        // A non-positive scale would give an infinite or negative width, so it is treated as 1.
        if (scale <= 0)
        {
            scale = 1;
        }

        TitleBarLeftPaddingColumn.Width = new GridLength(_appWindow.TitleBar.LeftInset / scale);
        TitleBarRightPaddingColumn.Width = new GridLength(_appWindow.TitleBar.RightInset / scale);
    }

    /// <summary>
    /// Shows what is already on disk before any network call: stored state plus the catalog cached
    /// for the current channel and architecture.
    /// </summary>
    private async Task LoadLocalContentAsync()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var state = await _storage.LoadStateAsync();
        var cachedCatalog = await _storage.LoadCatalogCacheAsync(_settings.Channel, RuntimeArchitecture.Current);
        if (cachedCatalog is not null)
        {
            try
            {
                // The cached catalog is validated again on each start. If validation throws, only
                // local installs are shown, as placeholders with a null catalog.
                await _catalogService.ValidateCatalogAsync(cachedCatalog);
                ApplyCatalogAndState(cachedCatalog, state);
            }
            catch (Exception ex)
            {
                LauncherLog.Write("Cached catalog validation failed", ex);
                ApplyCatalogAndState(null, state);
            }
        }
        else
        {
            ApplyCatalogAndState(null, state);
        }

        // The status text tells apart "no cache, online catalog still loading" and "showing cached
        // catalog".
        StatusText.Text = cachedCatalog is null
            ? $"Nainstalováno {_installedApps.Count} aplikací · načítám online katalog…"
            : $"Uložený katalog: {_catalogApps.Count} aplikací · " +
              $"nainstalováno {_installedApps.Count}";

        LauncherLog.Write(
            $"Local content displayed in {stopwatch.ElapsedMilliseconds} ms, " +
            $"installed={_installedApps.Count}, " +
            $"cachedApps={cachedCatalog?.Apps.Count ?? 0}");
    }

    private async Task LoadCatalogAsync()
    {
        // Re-entrancy guard. A concurrent call returns immediately without waiting and without
        // updating anything.
        if (_loading) return;
        _loading = true;
        LoadingRing.IsActive = true;
        StatusText.Text = _catalogApps.Count > 0
            ? "Kontroluji změny katalogu…"
            : "Načítám katalog…";

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The online catalog request and the state read run concurrently. The awaits after
            // WhenAll only collect the results of tasks that have already finished.
            var catalogTask = _catalogService.GetCatalogAsync(_settings.Channel);
            var stateTask = _storage.LoadStateAsync();
            await Task.WhenAll(catalogTask, stateTask);

            var catalog = await catalogTask;
            var state = await stateTask;

            // The cache is written before the catalog is applied, so the next start's
            // LoadLocalContentAsync can show this catalog even offline.
            await _storage.SaveCatalogCacheAsync(
                _settings.Channel,
                RuntimeArchitecture.Current,
                catalog);

            ApplyCatalogAndState(catalog, state);
            StatusText.Text = $"Katalog načten: {catalog.Apps.Count} aplikací · " +
                              $"nainstalováno {_installedApps.Count} · " +
                              RuntimeArchitecture.DisplayName;

            LauncherLog.Write(
                $"Online catalog applied in {stopwatch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            LauncherLog.Write("Catalog load failed", ex);
            ShowMessage(
                "Online katalog se nepodařilo obnovit",
                _allApps.Count > 0
                    ? ex.Message + " Zůstávají zobrazená uložená lokální data."
                    : ex.Message,
                InfoBarSeverity.Error);
            StatusText.Text = _allApps.Count > 0
                ? $"Používám uložená data · nainstalováno {_installedApps.Count}"
                : "Chyba načítání katalogu";
            RefreshVisibleCollections();
        }
        finally
        {
            // Clearing the flag in finally means a failed load never blocks later refreshes.
            LoadingRing.IsActive = false;
            _loading = false;
        }
    }

    /// <summary>
    /// Rebuilds _allApps from scratch. A null catalog means only locally recorded installs are
    /// shown.
    /// </summary>
    private void ApplyCatalogAndState(CatalogResponse? catalog, LauncherState state)
    {
        _allApps.Clear();

        if (catalog is not null)
        {
            // Each catalog app is paired with its installed record and stored license (either may
            // be null) from the same state snapshot.
            foreach (var item in catalog.Apps)
            {
                _allApps.Add(new AppItemViewModel(
                    item,
                    state.Find(item.AppKey),
                    state.FindLicense(item.AppKey)));
            }
        }

        // Local installs with no catalog entry (AppKey compared case-insensitively) get a
        // placeholder row so they can still be launched or uninstalled. The placeholder text tells
        // "catalog still loading" (null catalog) apart from "app dropped from catalog".
        foreach (var local in state.Applications)
        {
            if (_allApps.Any(x => x.Catalog.AppKey.Equals(local.AppKey,
                    StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // LicenseMode is derived from the stored license: "licensed" if one exists, otherwise
            // "free".
            var placeholder = new LauncherApplication
            {
                AppKey = local.AppKey,
                Name = local.Name,
                Category = "Nainstalované",
                ShortDescription = catalog is null
                    ? "Lokálně nainstalovaná aplikace."
                    : "Aplikace už není dostupná v aktuálním katalogu.",
                Description = catalog is null
                    ? "Online katalog se ještě načítá. Aplikaci můžeš normálně spustit."
                    : "Lokální instalace zůstala zachovaná, ale server ji nyní nenabízí.",
                LicenseMode = state.FindLicense(local.AppKey) is null ? "free" : "licensed"
            };

            _allApps.Add(new AppItemViewModel(
                placeholder,
                local,
                state.FindLicense(local.AppKey)));
        }

        // The category filter is rebuilt first because it may reset _selectedCategory, which
        // RefreshVisibleCollections then reads.
        RebuildCategoryFilter();
        RefreshVisibleCollections();
    }

    private async Task CheckForLauncherUpdateAfterStartupAsync()
    {
        // Waits 750 ms, then checks in silent mode, so an up-to-date result or an error shows no
        // message bar.
        await Task.Delay(750);
        await CheckForLauncherUpdateAsync(true);
    }

    private void RebuildCategoryFilter()
    {
        // The flag is cleared in finally so a failure here cannot leave the combo's selection
        // handler disabled for good.
        _updatingFilters = true;
        try
        {
            // Categories are trimmed, blanks dropped, then de-duplicated and sorted
            // case-insensitively in the current culture. Cast<string> only narrows the nullable
            // type after the blank filter. For example, "Tools", " tools" and "Audio" become
            // "Audio", "Tools", and Distinct keeps the first spelling seen.
            var categories = _allApps
                .Select(x => x.Category?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // If the previously selected category no longer exists in the new data, the filter
            // falls back to all categories instead of showing an empty list.
            if (!_selectedCategory.Equals(AllCategories, StringComparison.CurrentCultureIgnoreCase) &&
                !categories.Any(x => x.Equals(_selectedCategory, StringComparison.CurrentCultureIgnoreCase)))
            {
                _selectedCategory = AllCategories;
            }

            // AllCategories is always index 0, which is also the fallback when no match is found.
            var items = new List<string> { AllCategories };
            items.AddRange(categories);
            CategoryComboBox.ItemsSource = items;
            var index = items.FindIndex(x => x.Equals(_selectedCategory, StringComparison.CurrentCultureIgnoreCase));
            CategoryComboBox.SelectedIndex = index >= 0 ? index : 0;
        }
        finally
        {
            _updatingFilters = false;
        }
    }

    private void RefreshVisibleCollections()
    {
        _installedApps.Clear();
        // The installed list shows every row with an install record, ordered by name. It ignores
        // the search text and category filter.
        foreach (var item in _allApps.Where(x => x.Installed is not null).OrderBy(x => x.Name))
            _installedApps.Add(item);

        // A null search box text becomes empty; Matches decides how search text and category
        // filter each row.
        var search = CatalogSearchBox.Text ?? string.Empty;
        var category = _selectedCategory;

        _catalogApps.Clear();
        // The catalog list is drawn from all rows, including installed ones and placeholders,
        // ordered by category and then name.
        foreach (var item in _allApps
                     .Where(x => x.Matches(search, category))
                     .OrderBy(x => x.Category)
                     .ThenBy(x => x.Name))
        {
            _catalogApps.Add(item);
        }

        // Each list and its empty-state panel are toggled as a pair, so exactly one of the two is
        // visible.
        InstalledEmptyPanel.Visibility = _installedApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InstalledAppsList.Visibility = _installedApps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        CatalogEmptyPanel.Visibility = _catalogApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CatalogAppsList.Visibility = _catalogApps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shared by the Install, Update and Repair buttons; mode selects the busy text, the success
    /// text and whether a desktop shortcut is created.
    /// </summary>
    private async Task RunInstallActionAsync(AppItemViewModel vm, InstallMode mode)
    {
        // Nothing can be installed without a published release, so this returns before the row is
        // marked busy.
        if (vm.Catalog.Release is null)
        {
            ShowMessage("Release není dostupný", "V CMS zatím není publikovaný ZIP balíček.", InfoBarSeverity.Warning);
            return;
        }

        // The message depends on whether an account is signed in: it suggests logging in, or
        // entering a key by hand when the account has no purchase.
        if (vm.RequiresLicense && vm.License is null)
        {
            ShowMessage("Je nutná licence",
                _accountSession is null
                    ? "Přihlas se v Nastavení, nebo aplikaci aktivuj licenčním klíčem."
                    : "K tomuto účtu nebyla nalezena zakoupená licence. Můžeš ji zadat ručně.",
                InfoBarSeverity.Warning);
            return;
        }

        vm.SetBusy(true, mode == InstallMode.Install ? "Připravuji instalaci…" : mode == InstallMode.Update ? "Připravuji aktualizaci…" : "Připravuji opravu…");
        try
        {
            // For licensed apps the signed lease is refreshed for the target release id and
            // persisted before installing. If the refresh throws, the catch below reports it and
            // nothing is installed.
            if (vm.RequiresLicense && vm.License is not null)
            {
                vm.SetProgress(1, "Obnovuji podepsaný licenční lease…");
                var licenseService = new LicenseService(_storage, _settings.MachineId);
                await licenseService.RefreshAsync(vm.License, vm.Catalog.Release.Id);
                await _storage.UpsertLicenseAsync(vm.License);
            }

            // Progress<T> created here captures the UI synchronization context, so installer
            // progress reports reach vm.SetProgress on the UI thread.
            var progress = new Progress<InstallProgress>(p => vm.SetProgress(p.Percent, p.Message));
            var result = await _installer.InstallOrUpdateAsync(vm.Catalog, mode, vm.License, progress);
            vm.UpdateInstalled(result);
            // A desktop shortcut is created only for fresh installs, and only when the setting is
            // on; updates and repairs never create one.
            if (mode == InstallMode.Install && _settings.CreateDesktopShortcutAfterInstall)
            {
                _shortcutService.CreateShortcut(result);
            }
            RefreshVisibleCollections();
            ShowMessage(vm.Name, mode == InstallMode.Install ? "Aplikace byla nainstalována." : mode == InstallMode.Update ? "Aplikace byla aktualizována." : "Instalace byla opravena.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LauncherLog.Write($"{mode} failed for {vm.Catalog.AppKey}", ex);
            ShowMessage("Operace selhala", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the row never stays stuck in the busy state.
            vm.SetBusy(false, string.Empty);
        }
    }

    /// <summary>
    /// Buttons inside the list item templates inherit the row's DataContext; any other sender
    /// yields null, and the handlers then do nothing.
    /// </summary>
    private static AppItemViewModel? ViewModelFromSender(object sender) => (sender as FrameworkElement)?.DataContext as AppItemViewModel;

    /// <summary>
    /// With an existing license it shows status and offers check, upgrade (for a trial) or
    /// deactivate. Without one it goes straight to key activation.
    /// </summary>
    private async void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        if (vm is null) return;
        var service = new LicenseService(_storage, _settings.MachineId);

        if (vm.License is not null)
        {
            // Builds the dialog text: trial end date or masked key, plus a line for each date that
            // is not null.
            var content = (vm.License.IsTrial
                              ? $"Trial do: {vm.License.TrialEndsAt:dd.MM.yyyy HH:mm}"
                              : "Klíč: " + MaskLicense(vm.License.LicenseKey)) +
                          (vm.License.ValidUntil is null ? string.Empty : $"\nPlatnost do: {vm.License.ValidUntil:dd.MM.yyyy}") +
                          (vm.License.OfflineUntil is null ? string.Empty : $"\nOffline lease do: {vm.License.OfflineUntil:dd.MM.yyyy HH:mm}") +
                          (vm.License.LastSuccessfulCheckAt is null ? string.Empty : $"\nNaposledy ověřeno: {vm.License.LastSuccessfulCheckAt:dd.MM.yyyy HH:mm}");
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = (vm.License.IsTrial ? "Trial" : "Placená licence") + " – " + vm.Name,
                Content = content,
                PrimaryButtonText = "Zkontrolovat",
                SecondaryButtonText = vm.License.IsTrial ? "Aktivovat plnou licenci" : "Deaktivovat",
                CloseButtonText = "Zavřít",
                DefaultButton = ContentDialogButton.Close
            };

            // The dialog is awaited outside the try; only the server actions for the chosen button
            // are caught and reported.
            var result = await dialog.ShowAsync();
            try
            {
                if (result == ContentDialogResult.Primary)
                {
                    // The refresh uses the installed release id, or 0 when the app is not
                    // installed.
                    await service.RefreshAsync(vm.License, vm.Installed?.ReleaseId ?? 0);
                    await _storage.UpsertLicenseAsync(vm.License);
                    vm.UpdateLicense(vm.License);
                    ShowMessage(vm.Name, vm.License.IsTrial ? "Trial je stále platný." : "Licence je platná.", InfoBarSeverity.Success);
                }
                else if (result == ContentDialogResult.Secondary && vm.License.IsTrial)
                {
                    await ActivatePaidLicenseAsync(vm, service);
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    // Deactivation goes to the server first. If that throws, the local license is
                    // not removed and the error is shown.
                    await service.DeactivateAsync(vm.License);
                    await _storage.RemoveLicenseAsync(vm.Catalog.AppKey);
                    vm.UpdateLicense(null);
                    RefreshVisibleCollections();
                    ShowMessage(vm.Name, "Aktivace tohoto počítače byla zrušena.", InfoBarSeverity.Success);
                }
            }
            catch (Exception ex)
            {
                ShowMessage("Licenční server", ex.Message, InfoBarSeverity.Error);
            }
        }
        else
        {
            await ActivatePaidLicenseAsync(vm, service);
        }
    }

    /// <summary>
    /// Asks for a key, activates it as a paid license and replaces any trial. Called from the
    /// license dialog and directly when no license exists.
    /// </summary>
    private async Task ActivatePaidLicenseAsync(AppItemViewModel vm, LicenseService service)
    {
        var keyBox = new TextBox
        {
            Header = "Licenční klíč",
            PlaceholderText = "DORVOTRO-XXXX-XXXX-XXXX"
        };

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = $"Aktivovat {vm.Name}",
            Content = keyBox,
            PrimaryButtonText = "Aktivovat",
            CloseButtonText = "Zrušit",
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        var key = keyBox.Text.Trim();
        // Only a minimal local check is done: keys shorter than 8 characters after trimming are
        // rejected before any server call.
        if (key.Length < 8)
        {
            ShowMessage("Licence", "Zadej platný licenční klíč.", InfoBarSeverity.Warning);
            return;
        }

        vm.SetBusy(true, "Aktivuji a ověřuji digitální podpis licence…");
        try
        {
            // The trial is captured before activation so it can be deactivated once the paid
            // license is in hand. If the paid activation throws, the trial stays untouched.
            var trialRecord = vm.License?.IsTrial == true ? vm.License : null;
            var paidLicense = await service.ActivatePaidAsync(vm.Catalog.AppKey, key);
            if (trialRecord is not null)
            {
                try
                {
                    // Trial cleanup is best effort; a failure is only logged, so the successful
                    // paid activation still goes through.
                    await service.DeactivateAsync(trialRecord);
                }
                catch (Exception ex)
                {
                    LauncherLog.Write(
                        "Trial cleanup after paid activation failed", ex);
                }
            }

            // The grace period comes from the catalog entry and is clamped at zero, so a catalog
            // value of -3 is stored as 0.
            paidLicense.OfflineGraceDays = Math.Max(
                0,
                vm.Catalog.OfflineGraceDays);

            // The license is persisted before the view model is updated, so the stored state and
            // the UI agree after success.
            await _storage.UpsertLicenseAsync(paidLicense);
            vm.UpdateLicense(paidLicense);
            RefreshVisibleCollections();
            ShowMessage(vm.Name, "Licence byla aktivována a podepsaný lease je platný.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ShowMessage("Aktivace selhala", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            vm.SetBusy(false, string.Empty);
        }
    }

    private async void TrialButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        // Does nothing unless the view model allows a trial.
        if (vm is null || !vm.CanStartTrial) return;

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = $"Spustit trial – {vm.Name}",
            Content = $"Trial poběží {vm.Catalog.TrialDays} dní a je trvale vázaný na otisk tohoto zařízení. Odinstalací ani smazáním launcheru se nezačne znovu.",
            PrimaryButtonText = "Spustit trial",
            CloseButtonText = "Zrušit",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        vm.SetBusy(true, "Spouštím trial…");
        try
        {
            var service = new LicenseService(_storage, _settings.MachineId);
            // The service returns the new trial license, which is stored and shown like any other
            // license.
            var trial = await service.StartTrialAsync(vm.Catalog.AppKey);
            await _storage.UpsertLicenseAsync(trial);
            vm.UpdateLicense(trial);
            RefreshVisibleCollections();
            ShowMessage(vm.Name, $"Trial je aktivní do {trial.TrialEndsAt:dd.MM.yyyy HH:mm}.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ShowMessage("Trial se nepodařilo spustit", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            vm.SetBusy(false, string.Empty);
        }
    }

    /// <summary>
    /// Keys of 8 characters or fewer are shown unmasked. Longer keys keep their first and last 4
    /// characters with at least 4 bullets between: 20 characters give 4 + 12 bullets + 4, and 10
    /// characters give 4 + 4 bullets + 4 = 12 characters.
    /// </summary>
    private static string MaskLicense(string value)
    {
        if (value.Length <= 8) return value;
        return value[..4] + new string('•', Math.Max(4, value.Length - 8)) + value[^4..];
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        // Install, Update and Repair buttons differ only in the InstallMode passed to
        // RunInstallActionAsync.
        if (vm is not null) await RunInstallActionAsync(vm, InstallMode.Install);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        if (vm is not null) await RunInstallActionAsync(vm, InstallMode.Update);
    }

    private async void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        if (vm is null) return;
        // Release text falls back to a placeholder when no release exists or its changelog is
        // blank.
        var release = vm.Catalog.Release is null ? "Zatím není publikovaná žádná verze." : $"Nejnovější verze: {vm.Catalog.Release.Version} ({vm.Catalog.Release.Channel})\n\n{(string.IsNullOrWhiteSpace(vm.Catalog.Release.Changelog) ? "Changelog není vyplněný." : vm.Catalog.Release.Changelog)}";
        var installed = vm.Installed is null ? "\n\nProgram není nainstalovaný." : $"\n\nNainstalováno: {vm.Installed.Version}\nCesta: {vm.Installed.InstallPath}";
        // The text sits in a ScrollViewer capped at 480 high so long changelogs scroll inside the
        // dialog, and it is selectable for copying.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = vm.Name,
            Content = new ScrollViewer
            {
                MaxHeight = 480,
                Content = new TextBlock { Text = $"Kategorie: {vm.Category}\nLicence: {vm.LicenseSummary}\n\n{vm.Catalog.Description}\n\n{release}{installed}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }
            },
            CloseButtonText = "Zavřít"
        };
        await dialog.ShowAsync();
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        if (vm is not null) await RunInstallActionAsync(vm, InstallMode.Repair);
    }

    private async void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        // Only installed rows can be launched; other senders are ignored.
        if (vm?.Installed is null) return;
        try
        {
            // For licensed apps the lease is refreshed online first. If that fails for any reason,
            // the stored lease is checked offline against the installed main executable's SHA-256.
            // If that also throws, the outer catch shows the error and the app is not started.
            if (vm.RequiresLicense)
            {
                // Thrown so the outer catch shows it in the same way as the other launch failures.
                if (vm.License is null) throw new InvalidOperationException("Aplikace není aktivovaná.");
                var service = new LicenseService(_storage, _settings.MachineId);
                try
                {
                    await service.RefreshAsync(vm.License, vm.Installed.ReleaseId);
                    await _storage.UpsertLicenseAsync(vm.License);
                    vm.UpdateLicense(vm.License);
                }
                catch
                {
                    await service.ValidateStoredLeaseAsync(vm.License, vm.Installed.MainExecutableSha256);
                }
            }

            _installer.Launch(vm.Installed);
        }
        catch (Exception ex)
        {
            ShowMessage("Program nejde spustit", ex.Message, InfoBarSeverity.Error);
        }
    }

    private void ShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        // vm is non-null whenever installed is, which is why vm! is used below.
        var installed = vm?.Installed;
        if (installed is null)
        {
            return;
        }

        try
        {
            // The service returns the created shortcut's path; only the file name is shown to the
            // user.
            var shortcutPath = _shortcutService.CreateShortcut(installed);
            ShowMessage(vm!.Name,
                "Zástupce byl vytvořen na ploše: " +
                System.IO.Path.GetFileName(shortcutPath),
                InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ShowMessage("Zástupce se nepodařilo vytvořit", ex.Message,
                InfoBarSeverity.Error);
        }
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModelFromSender(sender);
        if (vm is null || vm.Installed is null) return;
        // Close is the default button, so pressing Enter cancels instead of uninstalling.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = $"Odinstalovat {vm.Name}?",
            Content = "Programové soubory v instalační složce budou odstraněny. Licence zůstane aktivní, dokud ji samostatně nedeaktivuješ.",
            PrimaryButtonText = "Odinstalovat",
            CloseButtonText = "Zrušit",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            // Only the program files go; the license is kept. Clearing Installed removes the row
            // from the installed list on refresh.
            await _installer.UninstallAsync(vm.Installed);
            vm.UpdateInstalled(null);
            RefreshVisibleCollections();
            ShowMessage(vm.Name, "Aplikace byla odinstalována.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ShowMessage("Odinstalace selhala", ex.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Ignored while a catalog load is already running, because of the _loading guard.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadCatalogAsync();

    private void MainNavigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The container tag is lowercased. A missing or unknown tag falls back to the installed
        // page, both for visibility and for the titles.
        var tag = (args.SelectedItemContainer?.Tag?.ToString() ?? "installed").ToLowerInvariant();
        InstalledPage.Visibility = tag == "installed" ? Visibility.Visible : Visibility.Collapsed;
        CatalogPage.Visibility = tag == "catalog" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        (PageTitle.Text, PageSubtitle.Text) = tag switch
        {
            "catalog" => ("Katalog", "Vyhledej program podle názvu nebo kategorie a nainstaluj ho jedním kliknutím."),
            "settings" => ("Nastavení", "Vzhled, aktualizační kanál a chování launcheru."),
            _ => ("Moje aplikace", "Nainstalované programy a dostupné aktualizace.")
        };
    }

    private void OpenCatalogButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects the catalog page by tag; First needs a menu item tagged "catalog" and throws if
        // there is none.
        MainNavigation.SelectedItem = MainNavigation.MenuItems.OfType<NavigationViewItem>().First(x => x.Tag?.ToString() == "catalog");
    }

    /// <summary>
    /// Each keystroke rebuilds both visible lists from _allApps.
    /// </summary>
    private void CatalogSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshVisibleCollections();

    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the events raised while RebuildCategoryFilter repopulates the combo.
        if (_updatingFilters) return;
        // A cleared selection counts as all categories.
        _selectedCategory = e.AddedItems.FirstOrDefault() as string ?? AllCategories;
        RefreshVisibleCollections();
    }

    private void LoadSettingsControls()
    {
        // Missing or unknown tags select the combo's first item (see SelectComboByTag).
        SelectComboByTag(ThemeComboBox, _settings.Theme);
        SelectComboByTag(ChannelComboBox, _settings.Channel);
        CheckUpdatesToggle.IsOn = _settings.CheckLauncherUpdatesOnStart;
        ShortcutAfterInstallToggle.IsOn = _settings.CreateDesktopShortcutAfterInstall;
        LauncherVersionText.Text = "Nainstalována verze " + LauncherConstants.Version;
        LauncherFooterVersionText.Text = "DORVOTRO Software Launcher " + LauncherConstants.Version;
        LauncherArchitectureText.Text =
            "Platforma: " + RuntimeArchitecture.DisplayName;
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.Theme = SelectedTag(ThemeComboBox, "system");
        // Any channel tag other than "beta" is stored as "stable".
        _settings.Channel = SelectedTag(ChannelComboBox, "stable") == "beta" ? "beta" : "stable";
        _settings.CheckLauncherUpdatesOnStart = CheckUpdatesToggle.IsOn;
        _settings.CreateDesktopShortcutAfterInstall = ShortcutAfterInstallToggle.IsOn;
        // Settings are saved before reloading, so the local cache for the new channel is shown
        // first and then fetched online. If a catalog load is already running, the online fetch is
        // skipped.
        await _storage.SaveSettingsAsync(_settings);
        ApplyTheme(_settings.Theme);
        await LoadLocalContentAsync();
        await LoadCatalogAsync();
        ShowMessage("Nastavení", "Nastavení bylo uloženo.", InfoBarSeverity.Success);
    }

    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        // Falls back to the first item when no tag matches; the combo must not be empty.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag?.ToString() == tag) ?? combo.Items[0];
    }

    private static string SelectedTag(ComboBox combo, string fallback)
        => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;

    private void ApplyTheme(string theme)
    {
        // Unknown values, including "system", map to ElementTheme.Default, which follows the
        // system theme.
        RootGrid.RequestedTheme = theme switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    private async void CheckLauncherUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForLauncherUpdateAsync(false);
    }

    /// <summary>
    /// Returns true only when an update was started and exit requested. silentWhenCurrent
    /// suppresses both the "up to date" message and the error message; the log is written either
    /// way.
    /// </summary>
    private async Task<bool> CheckForLauncherUpdateAsync(bool silentWhenCurrent)
    {
        try
        {
            var response = await _selfUpdateService.CheckAsync(_settings.Channel);
            LauncherLog.Write(
                $"Launcher update check: current={LauncherConstants.Version}, " +
                $"available={response.UpdateAvailable}, " +
                $"server={response.Release?.Version ?? "none"}, " +
                $"channel={_settings.Channel}, architecture={RuntimeArchitecture.Current}");
            // A response with no release counts as "no update" even if UpdateAvailable is set.
            if (!response.UpdateAvailable || response.Release is null)
            {
                if (!silentWhenCurrent) ShowMessage("Launcher", "Používáš aktuální verzi launcheru.", InfoBarSeverity.Success);
                return false;
            }

            var release = response.Release;
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = $"Aktualizace launcheru {release.Version}",
                Content = new ScrollViewer
                {
                    MaxHeight = 400,
                    Content = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(release.Changelog)
                            ? "Je dostupná nová verze launcheru."
                            : release.Changelog,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true
                    }
                },
                PrimaryButtonText = "Aktualizovat a restartovat",
                CloseButtonText = "Později",
                DefaultButton = ContentDialogButton.Primary
            };

            // Choosing "later" or closing the dialog leaves the current launcher running.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

            LauncherUpdateProgress.Visibility = Visibility.Visible;
            // Each progress report updates the progress bar, its caption and the window status
            // text on the UI thread.
            var progress = new Progress<InstallProgress>(p =>
            {
                LauncherUpdateProgress.Value = p.Percent;
                LauncherUpdateProgressText.Text = p.Message;
                StatusText.Text = p.Message;
            });
            // Once the update has been prepared and started, the launcher exits so it can be
            // replaced and restarted.
            await _selfUpdateService.PrepareAndStartUpdateAsync(release, progress);
            LauncherLog.Write($"Launcher update started: {LauncherConstants.Version} -> {release.Version}");
            Application.Current.Exit();
            return true;
        }
        catch (Exception ex)
        {
            // Hides the progress UI again so a failed update leaves no stale bar behind.
            LauncherUpdateProgress.Visibility = Visibility.Collapsed;
            LauncherUpdateProgressText.Text = string.Empty;
            LauncherLog.Write("Launcher self-update failed", ex);
            if (!silentWhenCurrent) ShowMessage("Aktualizace launcheru selhala", ex.Message, InfoBarSeverity.Error);
            return false;
        }
    }

    private void UpdateAccountControls()
    {
        // Counts as logged in only with a non-blank token and a future expiry. An expired session
        // is shown as logged out but is not cleared here.
        var loggedIn = _accountSession is not null &&
                       !string.IsNullOrWhiteSpace(_accountSession.AccessToken) &&
                       _accountSession.ExpiresAt > DateTimeOffset.UtcNow;
        AccountLoggedOutPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountLoggedInPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!loggedIn)
        {
            AccountStatusText.Text = "Přihlas se stejným účtem jako na webu. Zakoupené licence se načtou automaticky.";
            AccountEmailText.Text = string.Empty;
            AccountEntitlementsText.Text = string.Empty;
            return;
        }

        AccountEmailText.Text = string.IsNullOrWhiteSpace(_accountSession!.DisplayName)
            ? _accountSession.Email
            : $"{_accountSession.DisplayName} · {_accountSession.Email}";
        AccountStatusText.Text = "Přihlášení je aktivní. Zakoupené licence se při obnově automaticky aktivují pro tento počítač.";
        // Shows the entitlement count and session expiry, or a no-purchases note when the list is
        // empty.
        AccountEntitlementsText.Text = _accountSession.Entitlements.Count == 0
            ? "K tomuto účtu zatím nebyla nalezena žádná zakoupená aplikace."
            : $"Zakoupené aplikace: {_accountSession.Entitlements.Count}. Relace platí do {_accountSession.ExpiresAt:dd.MM.yyyy HH:mm}.";
    }

    private async void AccountLoginButton_Click(object sender, RoutedEventArgs e)
    {
        var email = AccountEmailBox.Text.Trim();
        var password = AccountPasswordBox.Password;
        // Only basic checks are done here: an email containing '@' and a non-empty password; the
        // server decides the rest.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
        {
            ShowMessage("Přihlášení", "Zadej e-mail a heslo účtu z webu.", InfoBarSeverity.Warning);
            return;
        }

        SetAccountBusy(true);
        try
        {
            // The session is bound to this machine's id and persisted immediately, before licenses
            // are synced.
            _accountSession = await _accountService.LoginAsync(email, password, _settings.MachineId);
            await _storage.SaveAccountAsync(_accountSession);
            // The password box is cleared right after login and again in finally, so it is also
            // cleared when login fails.
            AccountPasswordBox.Password = string.Empty;
            UpdateAccountControls();
            // The returned number counts only licenses newly activated for this machine.
            var activated = await SyncPurchasedLicensesAsync();
            ShowMessage("Účet DORVOTRO",
                activated > 0
                    ? $"Přihlášení proběhlo úspěšně. Aktivováno licencí: {activated}."
                    : "Přihlášení proběhlo úspěšně a nákupy byly načteny.",
                InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("Account password login failed", ex);
            ShowMessage("Přihlášení selhalo", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            AccountPasswordBox.Password = string.Empty;
            SetAccountBusy(false);
        }
    }

    private async void AccountRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAccountAndLicensesAsync(silent: false);
    }

    /// <summary>
    /// Refreshes the session from the server and re-syncs licenses. When silent, no message bar is
    /// shown on success or failure.
    /// </summary>
    private async Task RefreshAccountAndLicensesAsync(bool silent)
    {
        if (_accountSession is null) return;
        SetAccountBusy(true);
        try
        {
            _accountSession = await _accountService.GetSessionAsync(_accountSession, _settings.MachineId);
            await _storage.SaveAccountAsync(_accountSession);
            UpdateAccountControls();
            var activated = await SyncPurchasedLicensesAsync();
            if (!silent) ShowMessage("Účet DORVOTRO", activated > 0 ? $"Nákupy byly obnoveny. Nově aktivováno licencí: {activated}." : "Nákupy a licence jsou aktuální.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("Account refresh failed", ex);
            // The stored session is dropped only when the error text contains this expiry message;
            // other errors, such as network failures, keep it for a later retry.
            if (ex.Message.Contains("Přihlášení vypršelo", StringComparison.OrdinalIgnoreCase))
            {
                _accountSession = null;
                await _storage.ClearAccountAsync();
                UpdateAccountControls();
            }
            if (!silent) ShowMessage("Obnovení účtu selhalo", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetAccountBusy(false);
        }
    }

    /// <summary>
    /// Activates each purchased entitlement as a paid license on this machine and returns how many
    /// were newly activated. Matching is done against _allApps, so rows must be loaded first.
    /// </summary>
    private async Task<int> SyncPurchasedLicensesAsync()
    {
        if (_accountSession is null) return 0;
        var activated = 0;
        // State is read fresh from storage so licenses saved elsewhere since startup are seen.
        var state = await _storage.LoadStateAsync();
        var licenseService = new LicenseService(_storage, _settings.MachineId);

        foreach (var entitlement in _accountSession.Entitlements)
        {
            // Entitlements without an app key or license key are skipped.
            if (string.IsNullOrWhiteSpace(entitlement.AppKey) ||
                string.IsNullOrWhiteSpace(entitlement.LicenseKey)) continue;
            var vm = _allApps.FirstOrDefault(x => x.Catalog.AppKey.Equals(entitlement.AppKey, StringComparison.OrdinalIgnoreCase));
            // Entitlements for apps not in the current rows, or for free apps, are ignored.
            if (vm is null || !vm.RequiresLicense) continue;

            var existing = state.FindLicense(entitlement.AppKey);
            // An existing paid license is reused and not counted; only a missing license or a
            // trial leads to activation.
            if (existing is not null && !existing.IsTrial)
            {
                vm.UpdateLicense(existing);
                continue;
            }

            try
            {
                // Each entitlement is tried on its own; a failure is logged and the loop goes on
                // to the next one.
                var paidLicense = await licenseService.ActivatePaidAsync(entitlement.AppKey, entitlement.LicenseKey);
                paidLicense.OfflineGraceDays = Math.Max(
                    0,
                    vm.Catalog.OfflineGraceDays);
                await _storage.UpsertLicenseAsync(paidLicense);
                vm.UpdateLicense(paidLicense);
                activated++;

                // A trial is deactivated only after the paid license has been stored, and only as
                // best effort.
                if (existing?.IsTrial == true)
                {
                    try
                    {
                        await licenseService.DeactivateAsync(existing);
                    }
                    catch (Exception ex)
                    {
                        LauncherLog.Write(
                            "Trial cleanup after account activation failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLog.Write($"Automatic account activation failed for {entitlement.AppKey}", ex);
            }
        }

        // Refreshes the lists and account panel once, after all entitlements are processed.
        RefreshVisibleCollections();
        UpdateAccountControls();
        return activated;
    }

    private async void AccountLogoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_accountSession is null) return;
        SetAccountBusy(true);
        try
        {
            // A failed server logout is only logged; the local session is cleared regardless, and
            // activated licenses stay on the machine.
            try { await _accountService.LogoutAsync(_accountSession, _settings.MachineId); }
            catch (Exception ex) { LauncherLog.Write("Server account logout failed", ex); }
            _accountSession = null;
            await _storage.ClearAccountAsync();
            UpdateAccountControls();
            ShowMessage("Účet DORVOTRO", "Byl jsi odhlášen. Již aktivované licence v počítači zůstaly zachované.", InfoBarSeverity.Success);
        }
        finally { SetAccountBusy(false); }
    }

    /// <summary>
    /// Disables only the login inputs and button while an account operation runs.
    /// </summary>
    private void SetAccountBusy(bool busy)
    {
        AccountProgressRing.IsActive = busy;
        AccountLoginButton.IsEnabled = !busy;
        AccountEmailBox.IsEnabled = !busy;
        AccountPasswordBox.IsEnabled = !busy;
    }

    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the data directory as a folder instead of trying
            // to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _storage.DataDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage("Složku nelze otevřít", ex.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// One shared InfoBar; each call overwrites the previous title, text and severity and reopens
    /// it.
    /// </summary>
    private void ShowMessage(string title, string message, InfoBarSeverity severity)
    {
        MessageBar.Title = title;
        MessageBar.Message = message;
        MessageBar.Severity = severity;
        MessageBar.IsOpen = true;
    }
}
