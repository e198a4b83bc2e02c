/*
 * Holds the state a window binds to for browsing package folders, the hooks packages register and
 * the code those hooks point at. Folder choices and the code language live in a Settings object
 * read once from a JSON file under the user's application data folder and written back on change
 * unless the window started clean. Each user action goes through RunAsync, which runs the work on
 * the thread pool one job at a time behind a semaphore and resumes on the caller's context to
 * refill the observable collections. A listed failure leaves its message in Status and yields
 * null, which each caller checks before writing its own summary.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Data;
using Hive.IsvXRay.Core;

namespace ObmeVan.Win.ViewModels;

public sealed class Settings
{
    // The package folders the user last opened.
    public List<string> Roots { get; set; } = new();
    // The code view: C# (decompiled from the binary) or X++ rebuilt from it.
    public bool CSharp { get; set; }

    /// <summary>
    /// The path is built on every call and resolves to ObmeVan\settings.json inside the roaming
    /// application data folder.
    /// </summary>
    private static string FilePath ()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObmeVan", "settings.json");
    }

    public static Settings Load ()
    {
        try
        {
            // A missing file, or one holding the JSON literal null, gives default settings. Read,
            // access and parse errors caught below do the same, so a broken file cannot stop
            // startup; other exception types still propagate.
            return File.Exists(FilePath())
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath())) ?? new Settings()
                : new Settings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save ()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath())!);
            // Both Roots and CSharp are written together, replacing the whole file each time.
            File.WriteAllText(FilePath(), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not being able to remember the folders is no reason to stop working.
        }
    }
}

/// <summary>
/// Everything the window shows: which package folders are open, the hook searches
/// and the code of the row the user picked.
/// </summary>
public sealed class MainViewModel : ObservableBase
{
    public const string LicenceNote = "Open only packages whose licence allows you to analyse them.";

    /// <summary>
    /// One inspector serves every job; the gate below keeps jobs from using it at the same time.
    /// </summary>
    private readonly PackageInspector inspector = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Loaded once when the view model is built; ShowXpp and SaveRoots change and save this same
    /// instance.
    /// </summary>
    private readonly Settings settings = Settings.Load();

    private PackageRow? selectedPackage;
    private HookRow? selectedWhoHook;
    private HookRow? selectedPackageHook;
    private HookRow? shownRow;
    private string packageSearch = "";
    private string packageHookFilter = "";
    private string whoHooksQuery = "";
    private int selectedTab;
    private string codeTitle = "";
    private string codeLocation = "";
    private string codeText = "";
    private string status = "";
    private bool isBusy;
    private string whoHooksSummary = "";

    public ObservableCollection<string> Roots { get; } = new();
    public ObservableCollection<PackageRow> Packages { get; } = new();
    public ObservableCollection<HookRow> WhoHooksRows { get; } = new();
    public ObservableCollection<HookRow> PackageHookRows { get; } = new();
    /// <summary>The package folders are remembered between starts unless the window was started clean.</summary>
    public bool PersistRoots { get; private set; } = true;

    public MainViewModel ()
    {
        // Bound lists use these default views. The filters read packageSearch and
        // packageHookFilter only when a view refreshes, so their setters call Refresh. For
        // example, the search "sal" keeps a package named "Sales" because the match ignores case.
        PackageView = CollectionViewSource.GetDefaultView(Packages);
        PackageView.Filter = o => o is PackageRow p
            && (packageSearch.Length == 0 || p.Name.Contains(packageSearch, StringComparison.OrdinalIgnoreCase));
        PackageHookView = CollectionViewSource.GetDefaultView(PackageHookRows);
        // A hook row stays visible when the filter text appears in either its target or its
        // handler.
        PackageHookView.Filter = o => o is HookRow h
            && (packageHookFilter.Length == 0 || h.Target.Contains(packageHookFilter, StringComparison.OrdinalIgnoreCase)
                || h.Handler.Contains(packageHookFilter, StringComparison.OrdinalIgnoreCase));
    }

    public ICollectionView PackageView { get; }
    public ICollectionView PackageHookView { get; }

    public string PackageSearch
    {
        get => packageSearch;
        set { if (Set(ref packageSearch, value)) PackageView.Refresh(); }
    }

    public string PackageHookFilter
    {
        get => packageHookFilter;
        set { if (Set(ref packageHookFilter, value)) PackageHookView.Refresh(); }
    }

    public string WhoHooksQuery
    {
        get => whoHooksQuery;
        set => Set(ref whoHooksQuery, value);
    }

    public string WhoHooksSummary
    {
        get => whoHooksSummary;
        private set => Set(ref whoHooksSummary, value);
    }

    /// <summary>The package chosen on the left, which fills the package pane on the right.</summary>
    public PackageRow? SelectedPackage
    {
        get => selectedPackage;
        set
        {
            // Only a change to a non-null package switches to the package tab and starts loading
            // its hooks; the load is not awaited. PackageTitle is raised even when the value did
            // not change.
            if (Set(ref selectedPackage, value) && value is not null)
            {
                SelectedTab = 1;
                _ = LoadPackageHooksAsync(value.Info);
            }
            Raise(nameof(PackageTitle));
        }
    }

    public string PackageTitle => selectedPackage is null
        ? "Select a package on the left."
        : $"{selectedPackage.Name}  {selectedPackage.Info.Version}";

    /// <summary>Picking a row in either list shows that one bit of code.</summary>
    public HookRow? SelectedWhoHook
    {
        get => selectedWhoHook;
        set { if (Set(ref selectedWhoHook, value) && value is not null) _ = ShowCodeAsync(value); }
    }

    public HookRow? SelectedPackageHook
    {
        get => selectedPackageHook;
        set { if (Set(ref selectedPackageHook, value) && value is not null) _ = ShowCodeAsync(value); }
    }

    public int SelectedTab
    {
        get => selectedTab;
        set => Set(ref selectedTab, value);
    }

    public string CodeTitle { get => codeTitle; private set => Set(ref codeTitle, value); }
    public string CodeLocation { get => codeLocation; private set => Set(ref codeLocation, value); }
    public string CodeText { get => codeText; private set => Set(ref codeText, value); }

    /// <summary>The X++ rebuilt from the binary (approximate), or the C# ILSpy produces from the same binary.</summary>
    public bool ShowXpp
    {
        get => !settings.CSharp;
        set
        {
            // The stored flag already matches the requested view, so there is nothing to save or
            // redraw.
            if (settings.CSharp == !value)
            {
                return;
            }
            settings.CSharp = !value;
            // After a clean start the language choice lasts only for the session.
            if (PersistRoots)
            {
                settings.Save();
            }
            Raise(nameof(ShowXpp));
            Raise(nameof(ShowCSharp));
            Raise(nameof(CodeNote));
            if (shownRow is not null)
            {
                _ = ShowCodeAsync(shownRow);
            }
        }
    }

    public bool ShowCSharp
    {
        get => !ShowXpp;
        set => ShowXpp = !value;
    }

    public string CodeNote => ShowXpp
        ? "X++ rebuilt from the binary. Comments, macros and most extended data type names are not in it."
        : "C# as the ILSpy engine decompiles the binary.";

    public string Status { get => status; private set => Set(ref status, value); }
    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }
    public bool HasRoots => Roots.Count > 0;

    public static string SamplePackagesFolder =>
        Path.Combine(AppContext.BaseDirectory, "SamplePackages");

    /// <summary>Starts with the folders that were open last, else the default package folders.</summary>
    public async Task InitializeAsync (bool clean = false)
    {
        PersistRoots = !clean;
        // Choice order: a clean start opens nothing; otherwise saved folders if there are any,
        // else the default roots. Folders that no longer exist are skipped here, though
        // settings.Roots keeps them until the next SaveRoots.
        foreach (string root in (clean ? new List<string>() : settings.Roots.Count > 0 ? settings.Roots : PackageLocator.DefaultRoots().ToList())
                .Where(Directory.Exists))
        {
            Roots.Add(root);
        }
        await RefreshAsync();
    }

    public async Task AddRootAsync (string folder)
    {
        // The duplicate check ignores case, so "C:\Pkg" and "c:\pkg" count as one folder.
        if (Roots.Any(r => string.Equals(r, folder, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        Roots.Add(folder);
        SaveRoots();
        await RefreshAsync();
    }

    public async Task RemoveRootAsync (string folder)
    {
        Roots.Remove(folder);
        SaveRoots();
        await RefreshAsync();
    }

    public Task OpenSamplesAsync () => AddRootAsync(SamplePackagesFolder);

    public async Task RefreshAsync ()
    {
        // A copy is taken on the calling side because the work below runs on another thread.
        var roots = Roots.ToList();
        var found = await RunAsync("Reading package folders", () =>
        {
            // Clearing the cache and setting reference roots happen inside the job so they run
            // under the gate, not while another job uses the inspector.
            inspector.ClearCache();
            inspector.Decompiler.ReferenceRoots = roots;
            return PackageLocator.Discover(roots);
        });
        // The list is emptied even when the read failed.
        Packages.Clear();
        foreach (var p in found ?? Array.Empty<PackageInfo>())
        {
            Packages.Add(new PackageRow(p));
        }
        Raise(nameof(HasRoots));
        // The failure's message stays in Status rather than a count of the emptied list.
        if (found is null)
        {
            return;
        }
        // For example, 12 packages found in one folder gives "12 packages with compiled X++ in 1
        // folder".
        Status = Roots.Count == 0
            ? "Add a package folder (File > Add Package Folder) or open the sample packages (Help)."
            : $"{Packages.Count} packages with compiled X++ in {Roots.Count} folder{(Roots.Count == 1 ? "" : "s")}";
    }

    /// <summary>The packages that hook a table, a method chain or an event.</summary>
    public async Task FindHooksAsync ()
    {
        string target = WhoHooksQuery.Trim();
        if (target.Length == 0)
        {
            return;
        }
        SelectedTab = 0;
        // The package list is copied before the work runs on another thread.
        var packages = Packages.Select(p => p.Info).ToList();
        var hits = await RunAsync($"Looking for hooks on {target}", () => inspector.WhoHooks(packages, target, null));
        WhoHooksRows.Clear();
        foreach (var h in hits ?? Array.Empty<HookHit>())
        {
            WhoHooksRows.Add(new HookRow(h.Package, h.Hook));
        }
        // For example, three hooks from two packages gives "2 packages hook X (3 hooks)".
        int packageCount = WhoHooksRows.Select(r => r.PackageName).Distinct().Count();
        // A failure shows its message, which RunAsync left in Status, not "No package hooks".
        WhoHooksSummary = hits is null
            ? Status
            : WhoHooksRows.Count == 0
            ? $"No package hooks {target}."
            : $"{packageCount} package{(packageCount == 1 ? "" : "s")} hook {target} ({WhoHooksRows.Count} hook{(WhoHooksRows.Count == 1 ? "" : "s")})";
        Status = WhoHooksSummary;
    }

    /// <summary>Opens one package by name and lists its own hooks.</summary>
    public async Task SelectPackageAsync (string name)
    {
        var hit = Packages.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (hit is null)
        {
            Status = $"No package named {name} in the package folders.";
            return;
        }
        // The field is set directly, not through the property, so the setter's unawaited load does
        // not start; this method awaits its own load and raises the changes itself.
        selectedPackage = hit;
        Raise(nameof(SelectedPackage));
        Raise(nameof(PackageTitle));
        SelectedTab = 1;
        await LoadPackageHooksAsync(hit.Info);
    }

    private async Task LoadPackageHooksAsync (PackageInfo package)
    {
        var hooks = await RunAsync($"Reading the hooks of {package.Name}", () => inspector.Hooks(package));
        PackageHookRows.Clear();
        foreach (var h in hooks ?? Array.Empty<Hook>())
        {
            PackageHookRows.Add(new HookRow(package, h));
        }
        if (hooks is null)
        {
            return;
        }
        // Reached only on success, so a failure's message stays in Status.
        Status = $"{package.Name} {package.Version}: {PackageHookRows.Count} hooks";
    }

    /// <summary>Decompiles the code a hook points at, in the chosen language.</summary>
    private async Task ShowCodeAsync (HookRow row)
    {
        // A row whose CodeTarget does not deconstruct into a type and a method gets a placeholder,
        // and shownRow keeps the previous row.
        if (row.CodeTarget is not (var type, var method))
        {
            CodeTitle = row.Target;
            CodeLocation = "";
            CodeText = "// This registration has a shape Hive ISV X-Ray does not read yet.";
            return;
        }

        shownRow = row;
        CodeTitle = method is null ? type : $"{type}::{method}";
        CodeLanguage language = ShowXpp ? CodeLanguage.Xpp : CodeLanguage.CSharp;
        var code = await RunAsync($"Decompiling {CodeTitle}", () => inspector.Show(row.Package, type, method, language));
        // On failure Status holds the error message, which is shown as a comment in place of code.
        if (code is null)
        {
            CodeLocation = row.PackageName;
            CodeText = $"// {Status}";
            return;
        }

        // The location names only the first piece's module file; all pieces are joined with a
        // blank line between them.
        CodeLocation = $"{row.PackageName}, {Path.GetFileName(code[0].ModulePath)}";
        CodeText = string.Join(Environment.NewLine + Environment.NewLine, code.Select(c => c.Code.Trim()));
        Status = $"{CodeTitle} from {CodeLocation}";
    }

    /// <summary>Runs one job at a time off the UI thread; known failures end up in the status line.</summary>
    private async Task<T?> RunAsync<T> (string what, Func<T> work) where T : class
    {
        // The label is shown before waiting on the gate, so a queued job replaces the label of one
        // still running.
        IsBusy = true;
        Status = $"{what}...";
        await gate.WaitAsync();
        // Only the listed exception types become a null result; any other fails the returned task.
        // The gate is released in every case.
        try { return await Task.Run(work); }
        catch (Exception e) when (e is IsvXRayException or IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            Status = e.Message;
            return null;
        }
        finally
        {
            gate.Release();
            IsBusy = false;
        }
    }

    private void SaveRoots ()
    {
        // A clean start never writes the folder list.
        if (!PersistRoots)
        {
            return;
        }
        settings.Roots = Roots.ToList();
        settings.Save();
    }
}
