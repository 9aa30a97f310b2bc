/*
 * Describes the two supported game clients and finds where each one is installed.
 * ClientSelection.Discover builds a profile-to-folder map by testing candidate folders with
 * GameDetector.LooksInstalled. ChooseInitial picks the starting profile from that map. Identify
 * maps a folder the user picked back to a profile and root by walking up its parents.
 */
namespace BetterRTNW;

public sealed record ClientProfile(string Id, string ChannelPath, string AppDataDirectory,
    string ProductDirectory, string FolderDescription, string CompanyName)
{
    /// Roaming AppData base.
    public string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "gnjoy", AppDataDirectory);
}

/// Fixed game identities; resource names are constants 
public static class ClientProfiles
{
    public static readonly ClientProfile Sea = new("SEA", "sea/channel.json", "roworldsea",
        "Ragnarok The New World", "Select the roworldsea installation folder", "roworldsea_aos");

    public static readonly ClientProfile Hmt = new("HMT", "hmt/channel.json", "roworld",
        "RO仙境傳說 - 世界之旅", "Select the roworld installation folder", "sanqi");

    public static IReadOnlyList<ClientProfile> All { get; } = [Sea, Hmt];

    /// <summary>
    /// Matches Id ignoring case, so "sea" returns Sea; an unknown id throws InvalidDataException.
    /// </summary>
    public static ClientProfile Get(string id) =>
        All.SingleOrDefault(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"Unsupported game client: {id}.");
}

/// A validated, profile-bearing install root.
public sealed record ClientInstallation(ClientProfile Profile, string Root);

public static class ClientSelection
{
    /// The first folder per client that looks installed: the recorded folder, the default
    /// root, then the Steam common folders.
    public static IReadOnlyDictionary<ClientProfile, string> Discover(InstallState state)
    {
        Dictionary<ClientProfile, string> result = [];
        foreach (ClientProfile profile in ClientProfiles.All)
        {
            // Candidates are tried in order: the recorded folder, the default root, then each
            // Steam common folder. Blanks and case-insensitive duplicates are dropped, and the
            // Steam folders are scanned again for every profile.
            string recorded = state.ReadSelectedGameRoot(profile);
            foreach (string root in new[] { recorded, profile.DefaultRoot }
                         .Concat(SteamDefaults.CommonFolders())
                         .Where(root => !string.IsNullOrWhiteSpace(root))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (GameDetector.LooksInstalled(root, profile))
                {
                    // Only the first accepted candidate is kept, as a full path; a profile with no
                    // accepted candidate gets no entry.
                    result[profile] = Path.GetFullPath(root);
                    break;
                }
            }
        }
        return result;
    }

    /// A local release's client wins; otherwise SEA, then HMT, then SEA by default.
    public static ClientProfile ChooseInitial(IReadOnlyDictionary<ClientProfile, string> installed,
        string localReleaseClient = null)
    {
        // A local release's id goes through Get, so an unknown id throws rather than falling back.
        if (localReleaseClient is not null) return ClientProfiles.Get(localReleaseClient);
        if (installed.ContainsKey(ClientProfiles.Sea)) return ClientProfiles.Sea;
        if (installed.ContainsKey(ClientProfiles.Hmt)) return ClientProfiles.Hmt;
        // Reached when neither profile is in the map.
        return ClientProfiles.Sea;
    }

    /// Walk upward from a picked folder until a validated signature answers.
    public static ClientInstallation Identify(string selected)
    {
        // Checks each level from the selected folder up to its drive root, and each level tries
        // SEA before HMT. Picking a subfolder inside an install therefore returns the install's
        // root; the method returns null when no level matches.
        for (DirectoryInfo probe = new(Path.GetFullPath(selected)); probe is not null; probe = probe.Parent)
            foreach (ClientProfile profile in ClientProfiles.All)
                if (GameDetector.LooksInstalled(probe.FullName, profile))
                    return new ClientInstallation(profile, probe.FullName);
        return null;
    }
}
