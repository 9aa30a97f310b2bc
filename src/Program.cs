/*
 * Runs a console patcher for a game. Main allows one running copy per session through a named
 * mutex and blocks on RunAsync. RunAsync may hand off to a newer patcher, then finds installed
 * game clients and loads a verified release for one of them. It then locates that client's game
 * folder, activates the pack there and loops over a menu. Install and restore both turn the
 * detected build into a file plan and pass it to the shared TransactionalInstaller, while the diff
 * viewer reads the release's diff assets. The current profile, release client, release, installer
 * and game root are RunAsync locals that LoadClientAsync replaces together.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BetterRTNW;

/// <summary>Runs the interactive installer and keeps user files safe if it is interrupted.</summary>
public static partial class Program
{
    /// <summary>
    /// Shared by the Ctrl+C handler, every long operation and the update check. Once cancelled it
    /// stays cancelled, so the menu's exception filters stop catching and any later failure reaches
    /// the fatal handler instead.
    /// </summary>
    static readonly CancellationTokenSource Cancellation = new();

    public static int Main(string[] args)
    {
        // Box-drawing characters need UTF-8. Some hosts refuse the assignment; the installer
        // still works in the legacy code page.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; }
        catch (IOException) { }
        // The self-test returns before the mutex is taken, so it can run while an installer is
        // open.
        if (args.Any(argument => argument.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
            return SelfTest.Run();
        bool updateHandoff = args.Any(argument =>
            argument.Equals("--update-handoff", StringComparison.OrdinalIgnoreCase));
        // The Local\ prefix scopes the mutex to the current user session, so copies in other
        // sessions are not blocked.
        using var singleInstance = new Mutex(false, @"Local\BetterRTNW");
        bool owns;
        try
        {
            // The launcher starts this process while it still owns the same mutex. Wait briefly
            // after that handoff so the updated process can release it without a failure window.
            owns = singleInstance.WaitOne(updateHandoff ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still belongs to this thread when the exception is thrown, so the
            // previous owner's exit without releasing counts as ownership.
            owns = true;
        }
        if (!owns)
        {
            TerminalUi.ShowAlreadyRunning();
            // Exit code 3 is shared with a blocked update handoff.
            return 3;
        }
        // RunAsync must complete before the mutex is released.
        try
        {
            // Main blocks on the task instead of awaiting it. That keeps Main on the thread that
            // called WaitOne, which the mutex release below needs.
            return RunAsync(args).GetAwaiter().GetResult();
        }
        finally
        {
            // A Mutex can only be released by the thread that acquired it, and the synchronous
            // wait above guarantees that this finally runs on that thread.
            singleInstance.ReleaseMutex();
        }
    }

    /// <summary>
    /// The update screen (patcher, client, patch pack, game folder, pack activation), then the
    /// main menu until Exit. An error inside one menu action becomes the next status line; an
    /// error that leaves no release to work with is fatal.
    /// </summary>
    static async Task<int> RunAsync(string[] args)
    {
        bool HasOption(string name) => args.Any(argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));
        int localIndex = Array.FindIndex(args, argument =>
            argument.Equals("--local-release", StringComparison.OrdinalIgnoreCase));
        // Takes the argument after --local-release, so "--local-release C:\pack" gives "C:\pack".
        // If the flag is the last argument, this is null and the release is downloaded instead.
        string? localRelease = localIndex >= 0 && localIndex + 1 < args.Length ? args[localIndex + 1] : null;
        bool debug = HasOption("--debug");
        // The first Ctrl+C cancels the running work, which rolls back cleanly; a second one ends
        // the process.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // On the first press IsCancellationRequested is false, so Cancel is true and the
            // process survives to roll back. On a second press it is already true, so Cancel is
            // false and the runtime ends the process.
            eventArgs.Cancel = !Cancellation.IsCancellationRequested;
            Cancellation.Cancel();
        };
        var state = new InstallState();
        string? logPath = null;
        TextWriter? log = null;
        if (debug)
        {
            Directory.CreateDirectory(state.LogRoot);
            logPath = Path.Combine(state.LogRoot, $"BetterRTNW-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // Synchronized because Report is also called from the thread-pool task running the
            // update check. AutoFlush keeps the lines written before a crash.
            log = TextWriter.Synchronized(new StreamWriter(logPath) { AutoFlush = true });
        }
        void Report(string message)
        {
            log?.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
            TerminalUi.ReportActivity(message);
        }

        ClientProfile profile = ClientProfiles.Sea;
        ReleaseClient? releases = null;
        // Assigned by the first LoadClientAsync call before the menu can use them. If that first
        // load fails, the outer catch exits before they are read.
        VerifiedRelease release = null!;
        TransactionalInstaller installer = null!;
        string gameRoot = "";

        // Loads a client's release and game folder and activates the release there; returns the
        // folder message and the patch-pack line.
        async Task<(string Folder, string Pack)> LoadClientAsync(ClientProfile next)
        {
            // The previous ReleaseClient is disposed only after the new release loads and passes
            // the version check. A failed switch therefore leaves the old client, release and
            // installer in use.
            var nextReleases = new ReleaseClient(state.CacheRoot, null, Report, next);
            VerifiedRelease nextRelease = localRelease != null
                ? nextReleases.LoadLocal(localRelease)
                : await TerminalUi.RunUpdateProgressAsync("Downloading the " + next.Id + " patch pack",
                    "Checking the " + next.Id + " patch pack...",
                    progress => nextReleases.GetLatestAsync(Cancellation.Token, progress));
            RequireSupportedInstaller(nextRelease.Manifest.MinimumInstallerVersion);
            releases?.Dispose();
            (profile, releases, release) = (next, nextReleases, nextRelease);
            // The installer is rebuilt because it is bound to the release client that was just
            // replaced.
            installer = new TransactionalInstaller(state, releases,
                new HPatchRunner(Path.Combine(state.EngineRoot, "hpatchz.exe")), Report);
            string folder;
            (gameRoot, folder) = TerminalUi.RunStatus("Looking for the " + profile.Id + " game folder...",
                () => ChooseInitialRoot(state, profile, release));
            string version = "v" + release.Manifest.ReleaseVersion;
            // With no recorded active pack and no supported build detected in the folder,
            // activation is skipped and only the verification line is reported.
            if (state.ReadActivePack(gameRoot) == null &&
                GameDetector.CheckRoot(gameRoot, release.Manifest, null).Detected == null)
                return (folder, profile.Id + " patch pack " + version + " is verified.");
            try
            {
                var activation = new PatchPackActivation(state, releases, installer, Report);
                bool changed = await TerminalUi.RunStatusAsync("Activating patch pack " + version + "...",
                    () => activation.ActivateAsync(gameRoot, release, Cancellation.Token));
                return (folder, changed ? "Installed patches updated to " + version + "."
                                        : profile.Id + " patch pack " + version + " is active.");
            }
            catch (Exception exception) when (!Cancellation.IsCancellationRequested)
            {
                // A refused activation leaves the files as they were and the program usable.
                log?.WriteLine(exception);
                // Both parts carry the error, so the startup path shows it as the pack line and a
                // later switch shows it as the folder status.
                return (exception.Message, exception.Message);
            }
        }

        try
        {
            // With a handoff, replacement is finalized after waiting for the previous process. If
            // that fails, the blocked screen is shown and the process exits with 3.
            if (HasOption("--update-handoff") && !PatcherUpdater.FinalizeReplacement(waitForPreviousProcess: true))
            {
                TerminalUi.ShowUpdateHandoffBlocked();
                return 3;
            }
            PatcherUpdater.FinalizeReplacement();
            string patcherStatus = "BetterRTNW v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                + " is up to date.";
            TerminalUi.DrawHeader();
            if (!HasOption("--skip-update"))
            {
                // A shown update message (a debug failure, a fallback) replaces the up-to-date line;
                // progress lines, which end in "...", do not.
                bool launched = await TerminalUi.RunUpdateProgressAsync("Updating BetterRTNW",
                    "Checking for a BetterRTNW update...",
                    progress => LaunchUpdateAsync(state, message =>
                    {
                        Report(message);
                        // For example, "Downloading update..." is only reported, but "Update check
                        // skipped: timeout" becomes the patcher status.
                        if (!message.EndsWith("...", StringComparison.Ordinal)) patcherStatus = message;
                    },
                        debug, progress));
                // A newer patcher was started, so this process exits with 0 and Main's finally
                // releases the instance mutex.
                if (launched) return 0;
            }
            else patcherStatus = "Update check skipped.";

            var installed = TerminalUi.RunStatus("Looking for installed game clients...",
                () => ClientSelection.Discover(state));
            // Any failure while loading the first client has nowhere to fall back to, so it
            // reaches the fatal handler.
            var (status, patchPackStatus) = await LoadClientAsync(ChooseInitialProfile(installed, localRelease));
            TerminalUi.WaitForMainMenu(patcherStatus, patchPackStatus);

            while (true)
            {
                // Exit is passed as the fallback choice. The switch option is hidden when a local
                // release was given, because that release is tied to a single client.
                MenuAction action = TerminalUi.Choose(status,
                    BuildMainMenu(profile, gameRoot, installed, allowSwitch: localRelease == null), MenuAction.Exit);
                try
                {
                    switch (action)
                    {
                        case MenuAction.Install:
                            status = await InstallAsync(gameRoot, profile, release, installer);
                            break;
                        case MenuAction.Restore:
                            status = await RestoreAsync(gameRoot, profile, release, installer);
                            break;
                        case MenuAction.ViewDiffs:
                            status = ViewChanges(release);
                            break;
                        case MenuAction.ChangeFolder:
                            string? picked = FolderPicker.Pick(gameRoot, profile);
                            if (picked == null)
                            {
                                status = "Game folder unchanged: " + gameRoot;
                                break;
                            }
                            ClientInstallation? found = ClientSelection.Identify(picked);
                            // The folder belongs to the other client. Its root is stored first, so
                            // LoadClientAsync finds it as the remembered candidate in
                            // ChooseInitialRoot and loads that client's release.
                            if (found != null && found.Profile != profile)
                            {
                                state.WriteSelectedGameRoot(found.Profile, found.Root);
                                status = (await LoadClientAsync(found.Profile)).Folder;
                            }
                            else
                            {
                                // For the same client or an unidentified folder, the check
                                // persists the choice and keeps the current release.
                                GameFolderCheck check = GameDetector.CheckSelectedFolder(found?.Root ?? picked,
                                    release.Manifest, persist: true);
                                gameRoot = check.Root;
                                status = check.Detected != null ? check.Message : FolderMessage(check, profile, release);
                            }
                            // Rediscovered so the switch option reflects a client that was just
                            // added.
                            installed = ClientSelection.Discover(state);
                            break;
                        case MenuAction.SwitchClient:
                            // Toggles between the two profiles: Sea becomes Hmt and anything else
                            // becomes Sea.
                            status = (await LoadClientAsync(profile == ClientProfiles.Sea
                                ? ClientProfiles.Hmt : ClientProfiles.Sea)).Folder;
                            break;
                        default:
                            // Exit, and any value not handled above, ends the program.
                            return 0;
                    }
                }
                catch (Exception exception) when (!Cancellation.IsCancellationRequested)
                {
                    log?.WriteLine(exception);
                    // The error becomes the next status line and the menu continues, except after
                    // cancellation, when the filter lets it reach the fatal handler.
                    status = exception.Message;
                }
            }
        }
        catch (Exception exception)
        {
            log?.WriteLine(exception);
            TerminalUi.ShowFatal(exception.Message, logPath);
            // Exit code 1 marks a fatal error. The log path is shown only when --debug created
            // one.
            return 1;
        }
        finally
        {
            releases?.Dispose();
            log?.Dispose();
        }
    }

    /// <summary>
    /// Runs the blocking update check on the thread pool so the progress screen can keep drawing.
    /// The update mutex is acquired and released inside this one delegate, on the same thread.
    /// </summary>
    static Task<bool> LaunchUpdateAsync(InstallState state, Action<string> report, bool debug,
        Action<DownloadProgress> downloadProgress) =>
        Task.Run(() => LaunchUpdate(state, report, debug, downloadProgress));

    static bool LaunchUpdate(InstallState state, Action<string> report, bool debug,
        Action<DownloadProgress> downloadProgress)
    {
        using var updateLock = new Mutex(false, @"Local\BetterRTNWUpdate");
        bool owns;
        try
        {
            // A second named mutex serializes update checks across instances. If it cannot be
            // taken within 30 seconds, the check is skipped rather than failed.
            owns = updateLock.WaitOne(TimeSpan.FromSeconds(30));
        }
        catch (AbandonedMutexException)
        {
            owns = true;
        }
        if (!owns) return false;
        try
        {
            using var updater = new PatcherUpdater(state, report, null, debug, downloadProgress);
            return updater.LaunchNewerVersionIfAvailableAsync(Cancellation.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (Cancellation.IsCancellationRequested)
        {
            // Only a user-requested cancellation is rethrown. Any other failure, including a
            // cancellation not caused by Ctrl+C, becomes "no update launched".
            throw;
        }
        catch (Exception exception)
        {
            // The reason is shown only in debug mode. Otherwise the up-to-date status line stays
            // as it is.
            if (debug) report("Update check skipped: " + exception.Message);
            return false;
        }
        finally
        {
            updateLock.ReleaseMutex();
        }
    }

    internal static string UnsupportedGameMessage(string gameRoot, ClientProfile profile, VerifiedRelease pack,
        PackMismatch mismatch)
    {
        if (mismatch == PackMismatch.NoGameFiles) return MismatchText.NoGame(gameRoot);
        string version = GameDetector.DescribeVersion(gameRoot, profile);
        string advice = mismatch switch
        {
            PackMismatch.GameOlderThanPack =>
                "Your game needs an update. Start the game once, then reopen the patcher.",
            PackMismatch.PackOlderThanGame =>
                "Patches aren't updated for the latest game update yet. Tell the author or wait for a new update.",
            _ => "Your game files don't match any patch version. Tell the author."
        };
        // For example, GameOlderThanPack with no readable version gives the update advice followed
        // by "\nGame version unknown / pack v2.1".
        return advice + "\nGame " + (version.Length == 0 ? "version unknown" : version)
            + " / pack v" + pack.Manifest.ReleaseVersion;
    }

    /// <summary>
    /// Folders without game files and folders with missing or unsupported files get the classified
    /// advice. Every other status keeps the detector's own message.
    /// </summary>
    static string FolderMessage(GameFolderCheck check, ClientProfile profile, VerifiedRelease release) =>
        check.Status switch
        {
            GameFolderStatus.FolderMissing or GameFolderStatus.FilesNotFound =>
                UnsupportedGameMessage(check.Root, profile, release, PackMismatch.NoGameFiles),
            GameFolderStatus.FilesMissing or GameFolderStatus.UnsupportedContents =>
                UnsupportedGameMessage(check.Root, profile, release,
                    PatchPackPlanner.Classify(check.Root, release, profile)),
            _ => check.Message
        };

    static async Task<string> InstallAsync(string gameRoot, ClientProfile profile, VerifiedRelease release,
        TransactionalInstaller installer)
    {
        GameFolderCheck check = GameDetector.CheckRoot(gameRoot, release.Manifest, null);
        DetectedBuild? detected = check.Detected;
        if (detected == null) return FolderMessage(check, profile, release);
        // Install enables every feature the detected build offers.
        HashSet<string> enabled = LoaderFeatures.Everything(detected.Build);
        IReadOnlyList<PlannedFile> plan = GameDetector.Plan(detected, enabled);
        if (plan.Count == 0)
        {
            // Nothing needs to change on disk, but the feature states are still written so all
            // features read as enabled.
            LoaderFeatures.WriteStates(gameRoot, detected.Build, enabled);
            return "All patches are already installed. Switch features on or off in game (Settings > BetterRTNW).";
        }
        TerminalUi.DrawHeader();
        if (!TerminalUi.Confirm($"Apply {plan.Count} file change(s) to {gameRoot}?"))
            return "Install cancelled.";
        // Declining the prompt writes nothing. After confirmation, feature states are written
        // before ApplyAsync changes any file.
        LoaderFeatures.WriteStates(gameRoot, detected.Build, enabled);
        await TerminalUi.RunPatchProgressAsync("Applying patches", false, plan,
            progress => installer.ApplyAsync(gameRoot, release, plan, Cancellation.Token, progress));
        return "Installation complete. Switch features on or off in game (Settings > BetterRTNW).";
    }

    static string ViewChanges(VerifiedRelease release)
    {
        string ReadVerifiedDiff(SourceDiff diff)
        {
            // Diffs are read from the release's patches folder by asset name. A missing file
            // throws, and the menu shows that as a status line.
            string path = Path.Combine(release.PatchRoot, "patches", diff.Diff.Name);
            if (!File.Exists(path))
                throw new InvalidDataException("Verified source diff asset is missing: " + diff.Diff.Name + ".");
            return File.ReadAllText(path, Encoding.UTF8);
        }

        var groups = new List<SourceDiffGroup>();
        foreach (GameBuild build in release.Manifest.Builds)
        {
            foreach (Modification modification in build.Modifications)
            {
                var pages = new List<SourceDiffPage>();
                foreach (FilePatch file in modification.Files)
                {
                    foreach (SourceDiff diff in file.SourceDiffs)
                    {
                        pages.Add(new SourceDiffPage
                        {
                            AssetName = diff.AssetName,
                            BundlePath = file.Path,
                            Text = ReadVerifiedDiff(diff)
                        });
                    }
                }
                // Diffs attached to a modification itself are shown under its loader's first file
                // path. Single throws unless exactly one modification has that loader id.
                foreach (SourceDiff diff in modification.SourceDiffs ?? Array.Empty<SourceDiff>())
                {
                    string text = ReadVerifiedDiff(diff);
                    Modification loader = build.Modifications.Single(item => item.Id == modification.Loader);
                    pages.Add(new SourceDiffPage
                    {
                        AssetName = diff.AssetName,
                        BundlePath = loader.Files[0].Path,
                        Text = text
                    });
                }
                // Modifications with no diffs get no group, so an empty list means the release has
                // no readable diffs.
                if (pages.Count > 0)
                {
                    groups.Add(new SourceDiffGroup
                    {
                        PatchName = build.DisplayName + " / " + modification.Name,
                        Pages = pages
                    });
                }
            }
        }
        TerminalUi.BrowseSourceDiffs(groups);
        return groups.Count != 0
            ? "Returned from patch changes."
            : "This release has no readable Lua source diffs.";
    }

    static async Task<string> RestoreAsync(string gameRoot, ClientProfile profile, VerifiedRelease release,
        TransactionalInstaller installer)
    {
        GameFolderCheck check = GameDetector.CheckRoot(gameRoot, release.Manifest, null);
        DetectedBuild? detected = check.Detected;
        if (detected == null) return FolderMessage(check, profile, release);
        // An empty feature set plans every modified file back to its original.
        IReadOnlyList<PlannedFile> plan = GameDetector.Plan(detected, new HashSet<string>(StringComparer.Ordinal));
        if (plan.Count == 0)
        {
            LoaderFeatures.WriteStates(gameRoot, detected.Build, new HashSet<string>(StringComparer.Ordinal));
            return "Original files are already restored.";
        }
        TerminalUi.DrawHeader();
        if (!TerminalUi.Confirm($"Restore {plan.Count} modified file(s)?"))
            return "Restore cancelled.";
        LoaderFeatures.WriteStates(gameRoot, detected.Build, new HashSet<string>(StringComparer.Ordinal));
        await TerminalUi.RunPatchProgressAsync("Restoring original files", true, plan,
            progress => installer.ApplyAsync(gameRoot, release, plan, Cancellation.Token, progress));
        return "Original files restored.";
    }

    /// <summary>Resolves a safe patch root before detecting the game directory.</summary>
    static (string Root, string Message) ChooseInitialRoot(InstallState state, ClientProfile profile,
        VerifiedRelease release)
    {
        var manifest = release.Manifest;
        string? remembered = state.ReadSelectedGameRoot(profile);
        // Candidates are tried in order: remembered root, profile default, then Steam library
        // folders. Blank entries are dropped, and duplicates are removed ignoring case.
        var candidates = new[] { remembered, profile.DefaultRoot }
            .Concat(SteamDefaults.CommonFolders())
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        GameFolderCheck? firstKnown = null;
        foreach (string candidate in candidates)
        {
            GameFolderCheck check = GameDetector.CheckSelectedFolder(candidate, manifest, persist: false);
            // The first candidate's check is kept so its message can be shown if no candidate
            // matches.
            firstKnown ??= check;
            // A folder with unsupported contents is still accepted and remembered, so the user
            // sees advice for that installation rather than a different folder.
            if (check.Detected != null || check.Status == GameFolderStatus.UnsupportedContents)
            {
                state.WriteSelectedGameRoot(profile, check.Root);
                return (check.Root, IsDefaultRoot(check.Root, profile) ? "Found default folder: " + check.Root
                                                                             : check.Message);
            }
        }
        // firstKnown stays null only when every candidate was blank.
        string defaultRoot = Path.GetFullPath(profile.DefaultRoot);
        return firstKnown == null
            ? (defaultRoot, MismatchText.NoGame(defaultRoot))
            : (firstKnown.Root, FolderMessage(firstKnown, profile, release));
    }

    /// <summary>
    /// Compares full paths without a trailing separator and ignoring case, so "C:\Games\X\" matches
    /// "c:\games\x".
    /// </summary>
    static bool IsDefaultRoot(string root, ClientProfile profile) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile.DefaultRoot)),
            StringComparison.OrdinalIgnoreCase);

    static ClientProfile ChooseInitialProfile(
        IReadOnlyDictionary<ClientProfile, string> installed, string? localRelease)
    {
        if (localRelease == null) return ClientSelection.ChooseInitial(installed, null);
        // Local imported checkouts must select the registry client matching their bundled manifest.
        using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(
            Path.GetFullPath(localRelease), "manifest.json")));
        // GetProperty throws if the manifest has no "client" property; at startup that error is
        // fatal.
        return ClientSelection.ChooseInitial(installed, manifest.RootElement.GetProperty("client").GetString());
    }

    static IReadOnlyList<(string Label, MenuAction Action)> BuildMainMenu(
        ClientProfile profile, string gameRoot, IReadOnlyDictionary<ClientProfile, string> installed,
        bool allowSwitch)
    {
        // The install label says "default" only when the current root matches the profile's
        // default folder.
        bool defaultFolder = IsDefaultRoot(gameRoot, profile);
        var actions = new List<(string, MenuAction)>
        {
            (defaultFolder ? "Install to default " + profile.Id + " folder"
                           : "Install to selected " + profile.Id + " folder", MenuAction.Install),
            ("Check patch diffs", MenuAction.ViewDiffs),
            ("Change game folder", MenuAction.ChangeFolder)
        };
        // Offer the switch only when every client is installed.
        if (allowSwitch && installed.Count == ClientProfiles.All.Count)
        {
            // The menu offers the profile that is not currently active.
            var other = profile == ClientProfiles.Sea ? ClientProfiles.Hmt : ClientProfiles.Sea;
            actions.Add(("Switch to " + other.Id + " client", MenuAction.SwitchClient));
        }
        actions.Add(("Restore original files", MenuAction.Restore));
        actions.Add(("Exit", MenuAction.Exit));
        return actions;
    }

    static void RequireSupportedInstaller(string minimumVersion)
    {
        // A missing assembly version falls back to "0.0.0". Either version failing to parse
        // throws.
        if (!Version.TryParse(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0", out var current) ||
            !Version.TryParse(minimumVersion, out var required))
            throw new InvalidDataException("Patch version requirements are invalid.");
        // For example, a pack requiring 1.5.0 is refused by patcher 1.4.2, so that release cannot
        // be loaded.
        if (current < required)
            throw new InvalidOperationException($"This patch requires BetterRTNW {required} or newer.");
    }

    enum MenuAction { Install, ViewDiffs, ChangeFolder, SwitchClient, Restore, Exit }
}
