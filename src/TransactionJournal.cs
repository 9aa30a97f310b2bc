/*
 * Plain data for a journal: the identifying strings and list references are fixed at creation,
 * State and CommittedCount stay settable, and each entry holds five required strings.
 */
namespace BetterRTNW;

public sealed class TransactionJournal {
    public required string Id { get; init; }
    public required string GameRoot { get; init; }
    public required string State { get; set; }
    public int CommittedCount { get; set; }
    public required List<string> ProcessNames { get; init; }
    public required List<TransactionEntry> Entries { get; init; }
}

/// <summary>
/// As a record, entries with equal member values compare equal.
/// </summary>
public sealed record TransactionEntry {
    public required string Target { get; init; }
    public required string Backup { get; init; }
    public required string Stage { get; init; }
    public required string BeforeSha256 { get; init; }
    public required string AfterSha256 { get; init; }
}
