/*
 * Shows the Windows folder-open dialog through COM and returns the chosen folder as a full path,
 * or null when cancelled. Pick runs Show on a dedicated thread, waits for it and rethrows any
 * failure wrapped in InvalidOperationException. Show configures the dialog from the profile,
 * optionally sets a start folder and reads the result as a filesystem path. CreateDialog and
 * CreateShellItem turn raw COM pointers into managed interfaces through the shared wrapper
 * instance. SelfTest runs the same configuration steps without showing a window.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace BetterRTNW;

internal static partial class FolderPicker
{
    private static readonly Guid ClsidFileOpenDialog = new("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
    private static readonly Guid IidFileDialog = new("42F85136-DB7E-439C-85F1-E4075D135FC8");
    private static readonly Guid IidShellItem = new("43826D1E-E718-42EE-BC55-A1E261C37BFE");
    private static readonly StrategyBasedComWrappers Wrappers = new();

    public static string Pick(string current, ClientProfile profile)
    {
        string selected = null;
        Exception failure = null;
        // The lambda writes selected and failure; reading them after Join sees the thread's
        // results.
        Thread dialogThread = new(() =>
        {
            try { selected = Show(current, profile); }
            catch (Exception error) { failure = error; }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "BetterRTNW folder picker"
        };
        // Set before Start, since the apartment cannot change once the thread runs; COM shell
        // dialogs need a single-threaded apartment. The bool result is not checked.
        dialogThread.TrySetApartmentState(ApartmentState.STA);
        dialogThread.Start();
        dialogThread.Join();
        if (failure is not null)
            throw new InvalidOperationException("The folder picker could not be opened.", failure);
        return selected;
    }

    private static string Show(string current, ClientProfile profile)
    {
        IFileDialog dialog = CreateDialog();
        // FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST.
        dialog.SetOptions(0x00000020u | 0x00000040u | 0x00000800u);
        dialog.SetTitle(profile.FolderDescription);
        // Falls back to the profile's default root when current does not exist; if that is missing
        // too, no start folder is set.
        string initial = Directory.Exists(current) ? current : profile.DefaultRoot;
        if (Directory.Exists(initial)) dialog.SetFolder(CreateShellItem(initial));
        // Shown with no owner window; the call blocks this thread until the dialog closes.
        int shown = dialog.Show(IntPtr.Zero);
        if (shown == unchecked((int)0x800704C7)) return null; // cancelled
        // Any other failure HRESULT throws and reaches Pick's caller as the inner exception.
        if (shown < 0) Marshal.ThrowExceptionForHR(shown);
        dialog.GetResult(out IShellItem item);
        item.GetDisplayName(0x80058000u, out string path); // SIGDN_FILESYSPATH
        // A blank display name gives null, the same as cancelling.
        return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
    }

    private static IFileDialog CreateDialog()
    {
        Guid classId = ClsidFileOpenDialog, iid = IidFileDialog;
        int rc = CoCreateInstance(in classId, IntPtr.Zero, 0x1, in iid, out IntPtr instance);
        if (rc < 0) Marshal.ThrowExceptionForHR(rc);
        // The wrapper keeps its own reference, so the one handed out by CoCreateInstance is
        // released whether or not wrapping succeeds.
        try { return (IFileDialog)Wrappers.GetOrCreateObjectForComInstance(instance, CreateObjectFlags.None); }
        finally { Marshal.Release(instance); }
    }

    private static IShellItem CreateShellItem(string path)
    {
        Guid iid = IidShellItem;
        int rc = SHCreateItemFromParsingName(Path.GetFullPath(path), IntPtr.Zero, in iid, out IntPtr instance);
        if (rc < 0) Marshal.ThrowExceptionForHR(rc);
        try { return (IShellItem)Wrappers.GetOrCreateObjectForComInstance(instance, CreateObjectFlags.None); }
        finally { Marshal.Release(instance); }
    }

    /// <summary>
    /// Returns an HRESULT; callers treat negative values as failure.
    /// </summary>
    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid classId, IntPtr outer, uint context,
        in Guid interfaceId, out IntPtr instance);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHCreateItemFromParsingName(string path, IntPtr bindContext,
        in Guid interfaceId, out IntPtr item);

    /// <summary>
    /// Runs on the calling thread and never shows the dialog. Throws InvalidOperationException if
    /// the pick-folders option is not kept, or if the start folder (set to the temp path) reads
    /// back with no filesystem path.
    /// </summary>
    internal static void SelfTest()
    {
        IFileDialog dialog = CreateDialog();
        dialog.SetOptions(0x00000020u | 0x00000040u | 0x00000800u);
        dialog.GetOptions(out uint options);
        if ((options & 0x00000020u) == 0)
            throw new InvalidOperationException("The folder dialog did not keep FOS_PICKFOLDERS.");
        dialog.SetTitle("BetterRTNW self test");
        dialog.SetFolder(CreateShellItem(Path.GetTempPath()));
        dialog.GetFolder(out IShellItem folder);
        folder.GetDisplayName(0x80058000u, out string path);
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("The folder dialog returned no filesystem path.");
    }
}
