/*
 * Runs a fixed series of in-process checks that serialize and parse the program's JSON types
 * through the generated metadata context, then runs the folder picker's own test. Each check goes
 * through Check, which catches any exception so the remaining checks still run, prints PASS or
 * FAIL, and collects the failure messages. Require turns a false condition into an exception
 * carrying its description. Run returns 0 when no check failed; otherwise it writes the failures
 * to standard error and returns 2.
 */
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.IO.Compression;
using System.Threading.Channels;
using Microsoft.Win32;
using Spectre.Console;

namespace BetterRTNW;

static class SelfTest
{
    public static int Run()
    {
        var failures = new List<string>();
        Check(failures, "release manifest round-trip", () =>
        {
            var original = new ReleaseManifest { SchemaVersion = 1, ReleaseVersion = "0.0.1", Client = "SEA", GeneratedAtUtc = DateTimeOffset.UnixEpoch, MinimumInstallerVersion = "0.0.1", ProcessNames = ["game"], Builds = [] };
            var json = JsonSerializer.Serialize(original, BetterRtnwJson.Default.ReleaseManifest);
            // The exact text, including the space after the colon, must appear, so a change to the
            // naming policy or to the output spacing fails this check.
            Require(json.Contains("\"releaseVersion\": \"0.0.1\"", StringComparison.Ordinal), "camelCase property names survived trimming");
            var roundTrip = JsonSerializer.Deserialize(json, BetterRtnwJson.Default.ReleaseManifest);
            Require(roundTrip?.ReleaseVersion == "0.0.1" && roundTrip.Client == "SEA" && roundTrip.GeneratedAtUtc == DateTimeOffset.UnixEpoch, "manifest properties survived trimming");
        });
        Check(failures, "signed envelope round-trip", () =>
        {
            // Only parsing is exercised: payload and signature are compared as plain strings, and
            // nothing here verifies a signature.
            var envelope = JsonSerializer.Deserialize("{\"schemaVersion\":1,\"payload\":\"AAAA\",\"signature\":\"BBBB\"}", BetterRtnwJson.Default.SignedChannelEnvelope);
            Require(envelope is not null && envelope.SchemaVersion == 1 && envelope.Payload == "AAAA" && envelope.Signature == "BBBB", "channel envelope parsed");
        });
        Check(failures, "generic channel metadata lookup", () =>
        {
            Require(JsonDefaults.TypeInfo<PatchChannel>() is not null, "patch channel metadata");
            Require(JsonDefaults.TypeInfo<PatcherChannel>() is not null, "patcher channel metadata");
        });
        Check(failures, "transaction journal round-trip", () =>
        {
            var journal = new TransactionJournal { Id = "id", GameRoot = @"C:\game", State = "complete", CommittedCount = 1, ProcessNames = ["game"], Entries = [new TransactionEntry { Target = @"C:\game\a", Backup = @"C:\b\a", Stage = @"C:\s\a", BeforeSha256 = new string('A',64), AfterSha256 = new string('B',64) }] };
            var decoded = JsonSerializer.Deserialize(JsonSerializer.Serialize(journal, BetterRtnwJson.Default.TransactionJournal), BetterRtnwJson.Default.TransactionJournal);
            Require(decoded?.Entries.Count == 1 && decoded.Entries[0].Target == @"C:\game\a", "journal entries survived trimming");
        });
        Check(failures, "settings round-trip", () =>
        {
            // After C# escaping, "C:\\\\sea" is the JSON text C:\\sea, which decodes to C:\sea and
            // so matches the verbatim string checked below.
            var settings = JsonSerializer.Deserialize("{\"gameRoots\":{\"SEA\":\"C:\\\\sea\"},\"patchSelections\":{\"b\":[\"one\"]},\n \"seenModifications\":{\"b\":[\"one\"]},\"defaultsResets\":{\"b\":1},\n \"activePacks\":{\"C:\\\\SEA\":{\"manifestSha256\":\"AA\",\"buildId\":\"b\"}}}", BetterRtnwJson.Default.Settings);
            Require(settings?.GameRoots["SEA"] == @"C:\sea", "settings game roots");
            // A missing key makes the indexer throw, and a null result makes the comparison false;
            // Check records either case as a failure.
            Require(settings?.ActivePacks["C:\\SEA"].BuildId == "b", "settings active packs");
        });
        // Any exception thrown by the picker's test is recorded like the other checks.
        Check(failures, "shell folder dialog interop", FolderPicker.SelfTest);
        if (failures.Count > 0)
        {
            Console.Error.WriteLine(string.Join("\r\n", failures));
            return 2;
        }
        Console.WriteLine("Self test passed.");
        return 0;
    }

    static void Check(List<string> failures, string name, Action check)
    {
        try
        {
            // Passing means the delegate returned without throwing; the delegate does not return a
            // result.
            check();
            Console.WriteLine("PASS " + name);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, not its type or stack trace.
            failures.Add("FAIL " + name + ": " + ex.Message);
            Console.WriteLine("FAIL " + name + ": " + ex.Message);
        }
    }

    static void Require(bool condition, string what)
    {
        // The thrown message is the description plus " failed.", which Check then reports after
        // the check name.
        if (!condition)
            throw new InvalidOperationException(what + " failed.");
    }
}
