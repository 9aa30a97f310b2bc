/*
 * Draws every console screen through Spectre.Console: a header rule, selection menus,
 * confirmations, error panels, a live diff browser, and spinners or progress bars that wrap work
 * supplied by the caller. Spinners publish their context in an AsyncLocal, so ReportActivity can
 * update the spinner text from deep inside the wrapped work without a reference being passed down.
 * The progress screens hand the caller's action a callback, and the install or download reports it
 * receives are mapped onto progress tasks. Most screens start from DrawHeader, which clears the
 * console, so each screen replaces the previous one instead of appending to it.
 */
using System.Reflection;
using System.Threading.Channels;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace BetterRTNW;

/// <summary>
/// The application's console UI layer: header, menus, prompts, status
/// spinners, progress bars and the source diff browser.
/// </summary>
internal static class TerminalUi
{
    /// <summary>
    /// The value flows with the async execution context. A status context set by RunStatus or
    /// RunStatusAsync is therefore visible to ReportActivity calls made inside the wrapped action,
    /// even after awaits. Outside any spinner the value is null.
    /// </summary>
    private static readonly AsyncLocal<StatusContext?> ActiveStatus = new();

    private static readonly Style Accent = Style.Parse("bold cyan1");
    private static readonly Style Border = Style.Parse("grey35");

    private static IRenderable HeaderRule()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev";
        return new Rule($"[bold cyan1]BetterRTNW[/] [grey70]v{Markup.Escape(version)}[/]")
        {
            Justification = Justify.Left,
            Style = Border
        };
    }

    public static void DrawHeader()
    {
        // Clearing first makes every screen that starts here replace the previous screen instead
        // of scrolling below it.
        AnsiConsole.Clear();
        AnsiConsole.Write(HeaderRule());
        AnsiConsole.WriteLine();
    }

    public static void WaitForMainMenu(string patcherStatus, string patchPackStatus)
    {
        DrawHeader();
        AnsiConsole.MarkupLine("[bold cyan1]Update complete[/]");
        AnsiConsole.WriteLine();
        WriteUpdateSection("Patcher", patcherStatus);
        WriteUpdateSection("Patch pack", patchPackStatus);
        AnsiConsole.Markup("[black on cyan1] ENTER [/] [grey70]open main menu[/]");

        // Every key other than Enter is ignored. intercept: true stops the pressed keys from being
        // echoed after the prompt.
        ConsoleKey key;
        do
        {
            key = Console.ReadKey(intercept: true).Key;
        }
        while (key != ConsoleKey.Enter);
    }

    public static void ShowAlreadyRunning()
    {
        ShowBlockingProcessError("BetterRTNW is already running. Close the other window before opening it again.");
    }

    public static void ShowUpdateHandoffBlocked()
    {
        ShowBlockingProcessError("The update was installed, but the previous BetterRTNW process is still running. Close every BetterRTNW window, then open BetterRTNW again.");
    }

    /// <summary>
    /// Shared by the two blocking-process messages. It waits for Enter so the window stays open
    /// long enough to be read.
    /// </summary>
    private static void ShowBlockingProcessError(string message)
    {
        // If drawing or reading the console throws IOException, the message is still written as
        // plain text to standard error.
        try
        {
            DrawHeader();
            Error(message);
            AnsiConsole.WriteLine();
            AnsiConsole.Markup("[grey]Press Enter to close.[/]");
            Console.ReadLine();
        }
        catch (IOException)
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>
    /// The prompt's choices are indices, not the values themselves, so any T and duplicate labels
    /// work. -1 is the Escape result, and it maps to cancelValue. An empty option list returns
    /// cancelValue without drawing anything.
    /// </summary>
    public static T Choose<T>(
        string? status,
        IReadOnlyList<(string Label, T Value)> options,
        T cancelValue,
        string? keyHints = null)
    {
        if (options.Count == 0)
        {
            return cancelValue;
        }

        DrawHeader();

        if (!string.IsNullOrWhiteSpace(status))
        {
            WriteStatus(status);
        }

        if (!string.IsNullOrWhiteSpace(keyHints))
        {
            AnsiConsole.MarkupLine(keyHints);
            AnsiConsole.WriteLine();
        }

        // Spectre rejects page sizes below 3. With a window height of 30, MenuPageSize gives 18,
        // which becomes 5 for five options and 3 for two options.
        var prompt = new SelectionPrompt<int>()
            .Title("[bold cyan1]Choose an action[/]")
            .PageSize(Math.Max(3, Math.Min(MenuPageSize(), options.Count)))
            .MoreChoicesText("[grey](More actions below)[/]")
            .HighlightStyle(Accent)
            .UseConverter(index => Markup.Escape(options[index].Label))
            .AddChoices(Enumerable.Range(0, options.Count))
            .AddCancelResult(-1);

        // WrapAround lets the arrow keys cycle from the last choice back to the first.
        // DisableSearch turns off type-to-filter.
        prompt.WrapAround();
        prompt.DisableSearch();

        var chosen = AnsiConsole.Prompt(prompt);
        return chosen == -1 ? cancelValue : options[chosen].Value;
    }

    private static int MenuPageSize()
    {
        try
        {
            // A height of 40 gives 28, clamped to 20. A height of 10 gives -2, clamped to 3. The
            // value 8 is used when the window size cannot be read.
            return Math.Clamp(Console.WindowHeight - 12, 3, 20);
        }
        catch (IOException)
        {
            return 8;
        }
    }

    /// <summary>
    /// Returns true only when "Yes" is picked. "No" and Escape both return false.
    /// </summary>
    public static bool Confirm(string message)
    {
        var prompt = new SelectionPrompt<string>()
            .Title($"[yellow]{Markup.Escape(message)}[/]")
            .AddChoices("Yes", "No")
            .HighlightStyle(Accent)
            .AddCancelResult("No");

        prompt.WrapAround();
        prompt.DisableSearch();

        // Escape is a safe non-response.
        return string.Equals(AnsiConsole.Prompt(prompt), "Yes", StringComparison.Ordinal);
    }

    /// <summary>
    /// Text is one wrapped chunk ready to display. StyleSource is the whole original line, and its
    /// prefix picks the color, so continuation chunks keep the color of their line.
    /// </summary>
    private sealed record DiffDisplayRow(string Text, string StyleSource);

    /// <summary>
    /// The order of the checks matters: "@@" hunk headers first, then the "+++"/"---" file headers,
    /// and only then single +/- lines. Otherwise file headers would be colored as additions or
    /// deletions. The color comes from the source line, while the displayed text is escaped.
    /// </summary>
    private static string StyleDiffLine(string line, string? styleSource = null)
    {
        var escaped = Markup.Escape(line);
        var source = styleSource ?? line;
        if (source.StartsWith("@@", StringComparison.Ordinal))
        {
            return $"[yellow]{escaped}[/]";
        }

        if (source.StartsWith("+++", StringComparison.Ordinal) ||
            source.StartsWith("---", StringComparison.Ordinal))
        {
            return $"[bold cyan1]{escaped}[/]";
        }

        if (source.StartsWith('+'))
        {
            return $"[green]{escaped}[/]";
        }

        if (source.StartsWith('-'))
        {
            return $"[red]{escaped}[/]";
        }

        return $"[grey70]{escaped}[/]";
    }

    /// <summary>
    /// CRLF and lone CR both become LF, and trailing newlines are trimmed so no empty rows appear
    /// at the end. Empty input still yields one empty line.
    /// </summary>
    private static string[] NormalizeDiffLines(string text)
    {
        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .TrimEnd('\n')
            .Split('\n');
    }

    /// <summary>
    /// Hard-wraps before Markup escaping, so long source lines remain visible.
    /// Continuation rows are indented slightly and copy the styling source
    /// for correct +/-/@@ colors.
    /// </summary>
    private static IReadOnlyList<DiffDisplayRow> BuildDiffDisplayRows(string text, int width)
    {
        // With width 10, a 25-character line becomes chunks of 10, then 8 and 7: each continuation
        // row loses 2 columns to its indent. Math.Max(1, ...) keeps the loop advancing even when
        // width is 2 or less.
        var rows = new List<DiffDisplayRow>();
        foreach (var raw in NormalizeDiffLines(text))
        {
            // Tabs are expanded before slicing so chunk widths match the display.
            var line = raw.Replace("\t", "    ", StringComparison.Ordinal);
            // The wrapping loop would emit nothing for an empty line, so a blank row is added here
            // to keep blank context lines in place.
            if (line.Length == 0)
            {
                rows.Add(new DiffDisplayRow(string.Empty, raw));
                continue;
            }

            var offset = 0;
            var continuation = false;
            while (offset < line.Length)
            {
                var indent = continuation ? "  " : string.Empty;
                var available = Math.Max(1, width - indent.Length);
                var take = Math.Min(available, line.Length - offset);
                rows.Add(new DiffDisplayRow(indent + line.Substring(offset, take), raw));
                offset += take;
                continuation = true;
            }
        }

        return rows;
    }

    private static int DiffViewportHeight()
    {
        try
        {
            // Leaves room for the header rule, the two panels, blank lines
            // and the footer rows.
            return Math.Clamp(Console.WindowHeight - 13, 6, 28);
        }
        catch (IOException)
        {
            // Fallback height used when the console window size cannot be read. A height of 30
            // gives 17 rows; the clamp keeps the result between 6 and 28.
            return 16;
        }
    }

    private static int DiffViewportWidth()
    {
        try
        {
            // Leaves room for the diff panel's borders and padding, with a floor of 40 columns. A
            // width of 120 gives 114.
            return Math.Max(40, Console.WindowWidth - 6);
        }
        catch (IOException)
        {
            return 100;
        }
    }

    /// <summary>
    /// Shows the Lua source diffs of each patch by rendered row. Up/Down
    /// switch between patches; Left/Right switch between Lua files of the
    /// selected patch. Page Up/Down scroll and Home/End jump to top/bottom.
    /// </summary>
    public static void BrowseSourceDiffs(IReadOnlyList<SourceDiffGroup> groups)
    {
        // Shows a message and waits for any key instead of opening the browser.
        if (groups.Count == 0)
        {
            DrawHeader();
            AnsiConsole.MarkupLine("[grey]This release has no readable Lua source diffs.[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.Markup("[black on cyan1] ANY KEY [/] [grey70]return[/]");
            Console.ReadKey(intercept: true);
            return;
        }

        // Render captures these locals and keeps them consistent. It clamps fileIndex and
        // lineOffset, and recomputes pageCount, maximumOffset and viewportHeight. The key handler
        // uses those values on the next key and can set offsets freely, because the next Render
        // clamps them.
        var patchIndex = 0;
        var fileIndex = 0;
        var lineOffset = 0;
        var maximumOffset = 0;
        var viewportHeight = DiffViewportHeight();
        var pageCount = groups[0].Pages.Count;

        IRenderable Render()
        {
            var group = groups[patchIndex];
            // fileIndex is clamped to the pages of the current patch.
            fileIndex = Math.Clamp(fileIndex, 0, group.Pages.Count - 1);
            pageCount = group.Pages.Count;
            var page = group.Pages[fileIndex];
            // The viewport is measured again on every render, so a window resize takes effect at
            // the next key press.
            viewportHeight = DiffViewportHeight();
            var renderedRows = BuildDiffDisplayRows(page.Text, DiffViewportWidth());
            // With 50 wrapped rows and a viewport of 17, the largest offset is 33, so the last
            // page shows rows 34 to 50.
            maximumOffset = Math.Max(0, renderedRows.Count - viewportHeight);
            lineOffset = Math.Clamp(lineOffset, 0, maximumOffset);

            var visible = renderedRows
                .Skip(lineOffset)
                .Take(viewportHeight)
                .ToArray();

            // Counts use the unwrapped source lines, so a wrapped line counts once. The "+++" and
            // "---" file headers are excluded.
            var sourceRows = NormalizeDiffLines(page.Text);
            var additions = sourceRows.Count(line =>
                line.StartsWith('+') && !line.StartsWith("+++", StringComparison.Ordinal));
            var deletions = sourceRows.Count(line =>
                line.StartsWith('-') && !line.StartsWith("---", StringComparison.Ordinal));
            // Slashes become the platform separator so GetFileName takes the last path segment on
            // any OS.
            var fileName = Path.GetFileName(page.BundlePath.Replace('/', Path.DirectorySeparatorChar));

            var patchPanel = new Panel(
                    new Markup(
                        $"[grey70]PATCH {patchIndex + 1}/{groups.Count}[/]  " +
                        $"[bold cyan1]{Markup.Escape(group.PatchName)}[/]\n" +
                        $"[grey70]LUA {fileIndex + 1}/{group.Pages.Count}[/]    " +
                        $"[white]{Markup.Escape(page.AssetName)}[/]  " +
                        $"[grey50]{Markup.Escape(fileName)}[/]    " +
                        $"[green]+{additions}[/] [red]-{deletions}[/]"))
                {
                    Border = BoxBorder.Rounded,
                    BorderStyle = Border,
                    Padding = new Padding(1, 0, 1, 0)
                };

            // Each display row is styled from its original source line.
            var diffPanel = new Panel(
                    new Markup(visible.Length == 0
                        ? "[grey]No displayable source hunks.[/]"
                        : string.Join("\r\n", visible.Select(row => StyleDiffLine(row.Text, row.StyleSource)))))
                {
                    Border = BoxBorder.Rounded,
                    BorderStyle = Border,
                    Padding = new Padding(1, 0, 1, 0),
                    Expand = true
                };

            // Offset 0 with a viewport of 17 and 50 rows shows "Rows 1-17 of 50". No rows shows
            // "Rows 0-0 of 0".
            var first = renderedRows.Count == 0 ? 0 : lineOffset + 1;
            var last = Math.Min(renderedRows.Count, lineOffset + viewportHeight);

            return new Rows(
                HeaderRule(),
                Text.Empty,
                patchPanel,
                Text.Empty,
                diffPanel,
                new Markup($"[grey70]Rows {first}-{last} of {renderedRows.Count}[/]"),
                new Markup(
                    "[black on cyan1] ↑↓ [/] [grey70]patch[/]  " +
                    "[black on cyan1] ←→ [/] [grey70]Lua file[/]  " +
                    "[black on cyan1] PGUP/PGDN [/] [grey70]scroll[/]  " +
                    "[black on cyan1] HOME/END [/] [grey70]top/bottom[/]  " +
                    "[black on grey50] ESC [/] [grey70]return[/]"));
        }

        // AutoClear(false) on the live display leaves the last frame on screen after Escape.
        AnsiConsole.Clear();

        AnsiConsole.Live(Render())
            .AutoClear(false)
            .Start(context =>
            {
                context.Refresh();

                while (true)
                {
                    // Unhandled keys reach default, which continues the loop and skips
                    // re-rendering.
                    var key = Console.ReadKey(intercept: true).Key;
                    switch (key)
                    {
                        case ConsoleKey.Escape:
                            return;
                        case ConsoleKey.UpArrow:
                            // Adding groups.Count before the modulo keeps the result non-negative.
                            // With 3 groups, Up from index 0 gives (0 - 1 + 3) % 3 = 2.
                            patchIndex = (patchIndex - 1 + groups.Count) % groups.Count;
                            fileIndex = 0;
                            lineOffset = 0;
                            break;
                        case ConsoleKey.DownArrow:
                            patchIndex = (patchIndex + 1) % groups.Count;
                            fileIndex = 0;
                            lineOffset = 0;
                            break;
                        case ConsoleKey.LeftArrow:
                            // pageCount comes from the last render, which always reflects the
                            // patch currently shown.
                            fileIndex = (fileIndex - 1 + pageCount) % pageCount;
                            lineOffset = 0;
                            break;
                        case ConsoleKey.RightArrow:
                            fileIndex = (fileIndex + 1) % pageCount;
                            lineOffset = 0;
                            break;
                        case ConsoleKey.PageUp:
                            // Paging moves by one viewport. PageDown stops at the maximumOffset
                            // computed by the last render.
                            lineOffset = Math.Max(0, lineOffset - viewportHeight);
                            break;
                        case ConsoleKey.PageDown:
                            lineOffset = Math.Min(maximumOffset, lineOffset + viewportHeight);
                            break;
                        case ConsoleKey.Home:
                            lineOffset = 0;
                            break;
                        case ConsoleKey.End:
                            lineOffset = maximumOffset;
                            break;
                        default:
                            continue;
                    }

                    // UpdateTarget replaces the displayed renderable, and Refresh redraws it at
                    // once instead of waiting for the live refresh tick.
                    context.UpdateTarget(Render());
                    context.Refresh();
                }
            });
    }

    public static T RunStatus<T>(string message, Func<T> action)
    {
        return AnsiConsole
            .Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Accent)
            .Start(Markup.Escape(message), context =>
            {
                // The outer context is saved and restored in finally, so a nested call hands
                // ReportActivity back to the outer spinner, even when the action throws.
                var previous = ActiveStatus.Value;
                ActiveStatus.Value = context;
                try
                {
                    return action();
                }
                finally
                {
                    ActiveStatus.Value = previous;
                }
            });
    }

    public static Task<T> RunStatusAsync<T>(string message, Func<Task<T>> action)
    {
        return AnsiConsole
            .Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Accent)
            .StartAsync(Markup.Escape(message), async context =>
            {
                // Because the AsyncLocal is set inside the async lambda, the value flows into
                // every await within the action.
                var previous = ActiveStatus.Value;
                ActiveStatus.Value = context;
                try
                {
                    return await action();
                }
                finally
                {
                    ActiveStatus.Value = previous;
                }
            });
    }

    /// <summary>
    /// Planned files are grouped by modification Id with ordinal comparison, and each group gets
    /// one bar whose maximum is its file count. The action reports stages by name. Preparing stages
    /// start the bar and make it indeterminate, "Prepared" makes it determinate again, and
    /// completion stages advance it by one file. Unknown Ids and other stages are ignored.
    /// </summary>
    public static async Task RunPatchProgressAsync(
        string title,
        bool isRestore,
        IReadOnlyList<PlannedFile> plan,
        Func<Action<InstallProgress>, Task> action)
    {
        DrawHeader();
        AnsiConsole.MarkupLine($"[bold cyan1]{Markup.Escape(title)}[/]");
        AnsiConsole.WriteLine();

        // Restores use an orange bar; other runs use a green bar.
        var barStyle = isRestore ? Style.Parse("#FFA500") : Style.Parse("green");

        await AnsiConsole.Progress()
            .AutoClear(false)
            .HideCompleted(false)
            .Columns(
                new TaskDescriptionColumn(),
                new ProgressBarColumn
                {
                    CompletedStyle = barStyle,
                    FinishedStyle = barStyle,
                    IndeterminateStyle = barStyle,
                    RemainingStyle = Style.Parse("grey23")
                })
            .StartAsync(async context =>
            {
                var byId = plan
                    .GroupBy(item => item.Modification.Id, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

                // One task per modification, advanced by completed files and
                // shown as indeterminate while a file is being processed.
                var tasks = byId.ToDictionary(
                    pair => pair.Key,
                    pair => context.AddTask($"[cyan1]{Markup.Escape(pair.Value[0].Modification.Name)}[/]", false, pair.Value.Length),
                    StringComparer.Ordinal);

                // The completed-file count is kept per Id, apart from task.Value, and drives the
                // bar's value.
                var completedFiles = byId.Keys.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);

                await action(update =>
                {
                    if (!tasks.TryGetValue(update.ModificationId, out var task))
                    {
                        return;
                    }

                    var preparing = update.Stage is "Patching" or "Backing up" or "Installing" or "Restoring" or "Updating";
                    if (preparing && !task.IsStarted)
                    {
                        task.StartTask();
                    }

                    if (preparing)
                    {
                        task.IsIndeterminate = true;
                        return;
                    }

                    if (update.Stage == "Prepared")
                    {
                        task.IsIndeterminate = false;
                        return;
                    }

                    if (update.Stage is "Installed" or "Restored" or "Updated")
                    {
                        // For a modification with 3 files, the third completion sets Value to 3,
                        // which equals MaxValue, and stops the task.
                        var completed = ++completedFiles[update.ModificationId];
                        task.IsIndeterminate = false;
                        task.Value = completed;
                        if (completed >= task.MaxValue)
                        {
                            task.StopTask();
                        }
                    }
                });
            });

        // If the action throws, the exception propagates out of the await above, so this success
        // message is only shown after a normal finish.
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine(isRestore
            ? "[green]✓ Original files restored[/]"
            : "[green]✓ Patches applied[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.Markup("[black on cyan1] ANY KEY [/] [grey70]continue[/]");
        Console.ReadKey(intercept: true);
    }

    public static async Task<T> RunUpdateProgressAsync<T>(
        string title,
        string initialStatus,
        Func<Action<DownloadProgress>, Task<T>> action)
    {
        // Download reports are queued and drained by a single reader that
        // updates the progress bar. The bar appears once the first report
        // has arrived.
        var updates = Channel.CreateUnbounded<DownloadProgress>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        // RunContinuationsAsynchronously stops the awaiting code from running inline inside the
        // reporting callback on the caller's thread.
        var firstProgress = new TaskCompletionSource<DownloadProgress>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Task<T> operation;
        try
        {
            // The action starts before anything is drawn. Only the first TrySetResult succeeds,
            // and every report is also queued for the reader.
            operation = action(progress =>
            {
                firstProgress.TrySetResult(progress);
                updates.Writer.TryWrite(progress);
            });
        }
        catch (Exception ex)
        {
            // If the action throws before returning a task, the channel is completed with that
            // exception and the exception is rethrown.
            updates.Writer.TryComplete(ex);
            throw;
        }

        // Whether the operation succeeds, faults or is cancelled, the channel is completed without
        // an error, so ReadAllAsync ends normally. Any failure is observed later through the await
        // of operation.
        _ = operation.ContinueWith(
            _ => updates.Writer.TryComplete(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // Errors that happen before the first report propagate directly
        // without drawing the progress screen.
        await Task.WhenAny(operation, firstProgress.Task);
        // The progress screen is drawn only when a report has arrived. An operation that finishes,
        // or fails, without reporting skips it and goes straight to the final await.
        if (firstProgress.Task.Status == TaskStatus.RanToCompletion)
        {
            DrawHeader();
            AnsiConsole.MarkupLine($"[bold cyan1]{Markup.Escape(title)}[/]");
            AnsiConsole.WriteLine();
            await AnsiConsole.Progress()
                .AutoClear(false)
                .HideCompleted(false)
                .Columns(
                    new TaskDescriptionColumn(),
                    new ProgressBarColumn
                    {
                        CompletedStyle = Style.Parse("green"),
                        FinishedStyle = Style.Parse("green"),
                        RemainingStyle = Style.Parse("grey23")
                    },
                    new PercentageColumn(),
                    new SpinnerColumn(Spinner.Known.Dots) { Style = Accent })
                .StartAsync(async context =>
                {
                    // A maximum of 1 is a placeholder until the first report supplies the real
                    // total.
                    var task = context.AddTask(Markup.Escape(initialStatus), autoStart: true, maxValue: 1);
                    task.IsIndeterminate = false;
                    await foreach (var progress in updates.Reader.ReadAllAsync())
                    {
                        // Math.Max keeps the maximum at 1 or more when the total is unknown, and
                        // the value is capped at the total. 5 MiB of 20 MiB shows 25%. A total of
                        // 0 shows value 0 of 1.
                        task.MaxValue = Math.Max(1, progress.TotalBytes);
                        task.Value = Math.Min(progress.BytesReceived, progress.TotalBytes);
                        task.Description = UpdateProgressDescription(progress);
                    }

                    // After the queue drains, success fills the bar. Any other outcome relabels it
                    // as failed and stops it.
                    if (operation.IsCompletedSuccessfully)
                    {
                        task.MaxValue = Math.Max(1, task.MaxValue);
                        task.Value = task.MaxValue;
                    }
                    else
                    {
                        task.Description = "[red]Download failed[/]";
                        task.StopTask();
                    }
                });
        }

        // Returns the operation's result, or rethrows its exception, whether or not the screen was
        // shown.
        return await operation;
    }

    internal static string UpdateProgressDescription(DownloadProgress progress)
    {
        // An unknown or non-positive total always reads as "Downloading". Received bytes equal to
        // the total switch the text to the verifying message.
        return progress.TotalBytes <= 0 || progress.BytesReceived < progress.TotalBytes
            ? "[cyan1]Downloading update[/] " +
                $"[grey]{FormatBytes(progress.BytesReceived)} / {FormatBytes(progress.TotalBytes)}[/]"
            : "[cyan1]Download complete[/] [grey]verifying and installing...[/]";
    }

    /// <summary>
    /// Does nothing outside a RunStatus or RunStatusAsync call. The message is escaped before it
    /// becomes the spinner's markup text.
    /// </summary>
    public static void ReportActivity(string message)
    {
        var status = ActiveStatus.Value;
        if (status is not null)
        {
            status.Status = Markup.Escape(message);
        }
    }

    public static void Error(string message)
    {
        AnsiConsole.Write(
            new Panel(new Markup($"[red]Error:[/] {Markup.Escape(message)}"))
            {
                Border = BoxBorder.Rounded,
                BorderStyle = Style.Parse("red"),
                Padding = new Padding(1, 0, 1, 0)
            });
    }

    /// <summary>
    /// Always shows the same reassurance line. It then shows either the debug-log path or a hint to
    /// use --debug, depending on whether logPath is null, and blocks until Enter.
    /// </summary>
    public static void ShowFatal(string message, string? logPath)
    {
        DrawHeader();
        Error(message);
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]No partial changes were left behind.[/]");
        AnsiConsole.MarkupLine(logPath is null
            ? "[grey]Run with --debug to keep a diagnostic log.[/]"
            : $"[grey]Debug log: {Markup.Escape(logPath)}[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.Markup("[grey]Press Enter to close.[/]");
        Console.ReadLine();
    }

    private static void WriteStatus(string status)
    {
        AnsiConsole.Write(
            new Panel(new Markup($"[cyan1]●[/] {Markup.Escape(status)}"))
            {
                Border = BoxBorder.Rounded,
                BorderStyle = Border,
                Padding = new Padding(1, 0, 1, 0),
                Header = new PanelHeader("[bold cyan1] Status [/]", Justify.Left)
            });
        AnsiConsole.WriteLine();
    }

    private static void WriteUpdateSection(string name, string status)
    {
        AnsiConsole.Write(
            new Panel(new Markup($"[green]✓[/] [grey70]{Markup.Escape(status)}[/]"))
            {
                Border = BoxBorder.Rounded,
                BorderStyle = Style.Parse("green"),
                Padding = new Padding(1, 0, 1, 0),
                Header = new PanelHeader($"[bold cyan1] {Markup.Escape(name)} [/]", Justify.Left)
            });
        AnsiConsole.WriteLine();
    }

    /// <summary>
    /// 1572864 bytes gives "1.5 MiB", and 512000 bytes gives "500.0 KiB". Anything below 1 MiB,
    /// including negative values, is shown in KiB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double Mebi = 1024 * 1024;
        return bytes >= Mebi ? $"{bytes / Mebi:0.0} MiB" : $"{bytes / 1024.0:0.0} KiB";
    }
}
