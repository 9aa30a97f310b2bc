/*
 * Checks a release manifest's structure and throws InvalidDataException, or the exceptions raised
 * by the path and hash helpers, at the first rule broken. ValidateManifest walks builds, then
 * modifications, then file patches and their assets. Uniqueness sets differ in scope: build ids
 * and asset names span the whole manifest, while modification ids and target paths are per build.
 * Loader links are checked per build after all of its modifications. Validate also checks display
 * text, while ValidateRetained skips those checks and returns a copy with the text sanitized.
 */
namespace BetterRTNW;

public static class ReleaseValidation
{
    /// <summary>
    /// An expectedClient of null only skips the match against a caller's client; Client must still
    /// equal some known profile id.
    /// </summary>
    public static void Validate(ReleaseManifest manifest, string? expectedClient = null) => ValidateManifest(manifest, expectedClient, true);

    /// <summary>
    /// Runs every structural check and requires the client to match, but repairs display text
    /// instead of rejecting it. For example, a build whose DisplayName holds only control
    /// characters is given its Id, and a null description becomes empty.
    /// </summary>
    public static ReleaseManifest ValidateRetained(ReleaseManifest manifest, string expectedClient)
    {
        ValidateManifest(manifest, expectedClient, false);
        // The input is left untouched; the returned copy holds newly built build and modification
        // arrays.
        return manifest with
        {
            Builds = manifest.Builds.Select(build => build with
            {
                DisplayName = SanitizeDisplayText(build.DisplayName, build.Id),
                Modifications = build.Modifications.Select(modification => modification with
                {
                    Name = SanitizeDisplayText(modification.Name, modification.Id),
                    Description = SanitizeDisplayText(modification.Description, "")
                }).ToArray()
            }).ToArray()
        };
    }

    private static void ValidateManifest(ReleaseManifest manifest, string? expectedClient, bool validateDisplayText)
    {
        // SchemaVersion must be 1 to 3 and Client must match a profile id exactly, case included.
        // Both version strings must parse as System.Version, so "1.2.0" passes and "v1.2" fails.
        if (manifest.SchemaVersion is < 1 or > 3 || !ClientProfiles.All.Any(profile => profile.Id.Equals(manifest.Client, StringComparison.Ordinal)) ||
            expectedClient is not null && !manifest.Client.Equals(expectedClient, StringComparison.Ordinal) ||
            manifest.Builds.Count == 0 || !Version.TryParse(manifest.ReleaseVersion, out _) ||
            !Version.TryParse(manifest.MinimumInstallerVersion, out _))
        {
            throw new InvalidDataException("Unsupported release manifest.");
        }

        // Each process name must be a bare file name, so "game.exe" passes and "bin/game.exe"
        // fails on either separator.
        if (manifest.ProcessNames.Count == 0 || manifest.ProcessNames.Any(name =>
                string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar)))
        {
            throw new InvalidDataException("The release process-name list is invalid.");
        }

        var buildIds = new HashSet<string>(StringComparer.Ordinal);
        // This set lives outside the build loop, so two different builds cannot reuse one asset
        // name, whatever its case.
        var assetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var build in manifest.Builds)
        {
            // ValidateId throws on a malformed id before Add runs, so Add returning false means
            // only a duplicate. Each build needs at least one modification.
            if (!buildIds.Add(ValidateId(build.Id)) || validateDisplayText && !ValidateDisplayText(build.DisplayName, true) ||
                build.Modifications.Count == 0)
            {
                throw new InvalidDataException("A release build is invalid or duplicated.");
            }

            var modificationIds = new HashSet<string>(StringComparer.Ordinal);
            // Target paths are compared ignoring case; ValidateLoaders later adds selection-file
            // paths to this same set so they cannot collide with patched files.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var modification in build.Modifications)
            {
                ValidateLoaderFields(manifest.SchemaVersion, modification);
                // A loader feature must list no files and any other modification at least one. A
                // description may be blank but not null.
                if (!modificationIds.Add(ValidateId(modification.Id)) ||
                    validateDisplayText && !ValidateDisplayText(modification.Name, true) ||
                    validateDisplayText && !ValidateDisplayText(modification.Description, false) ||
                    (LoaderFeatures.IsFeature(modification) ? modification.Files.Count != 0 : modification.Files.Count == 0))
                {
                    throw new InvalidDataException("A modification is invalid or duplicated.");
                }

                foreach (var file in modification.Files)
                {
                    // The duplicate-path test runs before Validate, so a repeated path is reported
                    // even if the path itself is also malformed.
                    if (!files.Add(file.Path)) { throw new InvalidDataException("Multiple modifications target the same file."); }
                    Validate(file);
                    // Every forward, reverse, legacy and source-diff asset of the file joins the
                    // manifest-wide name set; All stops at the first name already present.
                    if (!EnumerateAssets(file).All(asset => assetNames.Add(asset.Name)))
                    {
                        throw new InvalidDataException("A patch asset name is duplicated.");
                    }
                }

                // Source diffs carried by a feature are checked for their own asset-name rules,
                // then their diff names join the same global set.
                if (modification.SourceDiffs is { } sourceDiffs)
                {
                    ValidateSourceDiffs(sourceDiffs);
                    if (!sourceDiffs.All(sourceDiff => assetNames.Add(sourceDiff.Diff.Name)))
                    {
                        throw new InvalidDataException("A patch asset name is duplicated.");
                    }
                }
            }
            // Runs only after the whole build is read, because a feature may name a loader listed
            // after it.
            ValidateLoaders(build, files);
        }
    }

    /// <summary>
    /// Hidden, Loader, StatePath and SourceDiffs require schema 3. Hidden must be omitted rather
    /// than false. A modification IsHidden accepts may carry StatePath but neither Loader nor
    /// SourceDiffs, and SourceDiffs are limited to features.
    /// </summary>
    private static void ValidateLoaderFields(int schemaVersion, Modification modification)
    {
        if ((modification.Hidden is not null || modification.Loader is not null || modification.StatePath is not null ||
                modification.SourceDiffs is not null) && schemaVersion < 3)
        {
            throw new InvalidDataException("Loader patches require release manifest schema 3.");
        }
        if (modification.Hidden is false) { throw new InvalidDataException("A modification's hidden flag is invalid."); }
        if (LoaderFeatures.IsHidden(modification) &&
            (modification.Loader is not null || modification.SourceDiffs is not null))
        {
            throw new InvalidDataException("A hidden loader modification is invalid.");
        }
        if (!LoaderFeatures.IsHidden(modification) && modification.StatePath is not null)
        {
            throw new InvalidDataException("Only a hidden loader may name a selection file.");
        }
        if (modification.SourceDiffs is not null && !LoaderFeatures.IsFeature(modification))
        {
            throw new InvalidDataException("Only a loader feature may carry its own source.");
        }
    }

    /// <summary>
    /// Each feature's Loader must name a modification in the same build that IsHidden accepts. Each
    /// loader must have at least one feature, and the build must leave something selectable.
    /// </summary>
    private static void ValidateLoaders(GameBuild build, HashSet<string> paths)
    {
        foreach (var feature in build.Modifications.Where(modification => LoaderFeatures.IsFeature(modification)))
        {
            var loader = build.Modifications.Where(modification => modification.Id == feature.Loader).ToArray();
            if (loader.Length != 1 || !LoaderFeatures.IsHidden(loader[0]))
            {
                throw new InvalidDataException("A loader feature names a missing loader.");
            }
        }
        foreach (var loader in LoaderFeatures.Loaders(build))
        {
            if (!LoaderFeatures.FeaturesOf(build, loader).Any())
            {
                throw new InvalidDataException("A hidden loader has no features.");
            }
            if (loader.StatePath is { } statePath)
            {
                // Resolving against the temp folder only tests that the path is relative and
                // contained; the result is discarded.
                SafePaths.ResolveGameFile(Path.GetTempPath(), statePath);
                // The file name must be exactly BetterRTNW_features.txt, case included, as in
                // "game_Data/BetterRTNW_features.txt". The path must also not repeat a patched
                // file or another loader's selection file.
                if (!Path.GetFileName(statePath.Replace('/', Path.DirectorySeparatorChar))
                        .Equals("BetterRTNW_features.txt", StringComparison.Ordinal) ||
                    !paths.Add(statePath))
                {
                    throw new InvalidDataException("A loader's selection file path is invalid or used twice.");
                }
            }
        }
        if (!LoaderFeatures.Selectable(build).Any())
        {
            throw new InvalidDataException("A release build offers no selectable modification.");
        }
    }

    /// <summary>
    /// AssetName must be non-blank and unique within this list only; the Diff asset name is checked
    /// globally by the caller.
    /// </summary>
    private static void ValidateSourceDiffs(IReadOnlyList<SourceDiff> sourceDiffs)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sourceDiff in sourceDiffs)
        {
            if (string.IsNullOrWhiteSpace(sourceDiff.AssetName) || !names.Add(sourceDiff.AssetName))
            {
                throw new InvalidDataException("A source diff asset name is invalid or duplicated.");
            }
            Validate(sourceDiff.Diff);
        }
    }

    /// <summary>
    /// Both hashes must be 64 hex digits and must differ ignoring case, so an entry that changes
    /// nothing is rejected. Sizes may be zero but not negative.
    /// </summary>
    public static void Validate(FilePatch file)
    {
        Security.NormalizeSha256(file.OriginalSha256);
        Security.NormalizeSha256(file.PatchedSha256);
        if (file.OriginalSize < 0 || file.PatchedSize < 0 || file.OriginalSha256.Equals(file.PatchedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A release file entry is invalid.");
        }
        SafePaths.ResolveGameFile(Path.GetTempPath(), file.Path);
        Validate(file.Forward);
        Validate(file.Reverse);
        // Each legacy state needs a positive size and a hash unlike the original, the patched one
        // and every other legacy state, plus two valid conversion assets.
        if (file.LegacyPatchedStates.Count > 0)
        {
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in file.LegacyPatchedStates)
            {
                // The normalized value is compared, so two states whose hashes differ only in
                // spacing or case still count as duplicates.
                var sourceSha256 = Security.NormalizeSha256(state.SourceSha256);
                if (state.SourceSize <= 0 || sourceSha256.Equals(file.OriginalSha256, StringComparison.OrdinalIgnoreCase) ||
                    sourceSha256.Equals(file.PatchedSha256, StringComparison.OrdinalIgnoreCase) || !sources.Add(sourceSha256))
                {
                    throw new InvalidDataException("A legacy patch state is invalid or duplicated.");
                }
                Validate(state.ToCurrent);
                Validate(state.ToOriginal);
            }
        }
        // Same rule as ValidateSourceDiffs, with duplicate asset names scoped to this one file.
        var sourceNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sourceDiff in file.SourceDiffs)
        {
            if (string.IsNullOrWhiteSpace(sourceDiff.AssetName) || !sourceNames.Add(sourceDiff.AssetName))
            {
                throw new InvalidDataException("A source diff asset name is invalid or duplicated.");
            }
            Validate(sourceDiff.Diff);
        }
    }

    public static void Validate(PatchAsset asset)
    {
        SafePaths.ValidateAssetName(asset.Name);
        Security.NormalizeSha256(asset.Sha256);
        // Sizes from 1 byte to 512 MiB (536,870,912 bytes) inclusive are accepted.
        if (asset.Size <= 0 || asset.Size > 512L * 1024 * 1024) { throw new InvalidDataException("A patch asset size is invalid."); }
    }

    /// <summary>
    /// The order is forward, reverse, then each legacy state's pair, then source diffs.
    /// </summary>
    private static IEnumerable<PatchAsset> EnumerateAssets(FilePatch file) =>
        new[] { file.Forward, file.Reverse }
            .Concat(file.LegacyPatchedStates.SelectMany(state => new[] { state.ToCurrent, state.ToOriginal }))
            .Concat(file.SourceDiffs.Select(sourceDiff => sourceDiff.Diff));

    /// <summary>
    /// Returns the id itself so it can be added to a set inline. For example, "build_2" passes,
    /// while "build 2" fails on the space.
    /// </summary>
    private static string ValidateId(string id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= 80 &&
        id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            ? id : throw new InvalidDataException("A release identifier is invalid.");

    /// <summary>
    /// Null always fails, and blank fails only when required. Otherwise the text may have up to
    /// 1000 characters, with no control characters, no U+FFFD and no surrogates, so characters
    /// outside the Basic Multilingual Plane are refused.
    /// </summary>
    private static bool ValidateDisplayText(string? value, bool required) =>
        value is not null && (!required || !string.IsNullOrWhiteSpace(value)) && value.Length <= 1000 &&
        !value.Any(character => char.IsControl(character) || character == '\uFFFD' || char.IsSurrogate(character));

    /// <summary>
    /// Removes the characters ValidateDisplayText forbids and then trims. A tab, "Alpha" and a
    /// newline become "Alpha". An empty or over-1000 result yields the fallback rather than being
    /// truncated.
    /// </summary>
    private static string SanitizeDisplayText(string? value, string fallback)
    {
        if (value is null) { return fallback; }
        var sanitized = new string(value.Where(character =>
            !char.IsControl(character) && character != '\uFFFD' && !char.IsSurrogate(character)).ToArray()).Trim();
        return sanitized.Length is > 0 and <= 1000 ? sanitized : fallback;
    }
}
