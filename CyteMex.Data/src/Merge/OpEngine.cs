using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CyteMex.Data;

namespace CyteMex.Data.Merge;

/// <summary>
/// Diffs two study documents into granular field operations and replays per-device operation
/// logs onto a server document. A legacy (pre-version) base falls back to a whole-document
/// replace, and an unsupported version is held for a newer build.
/// </summary>
public static class OpEngine
{
    /// <summary>
    /// Filled only by module initializers of the handler classes; types with no entry fall back to
    /// whole-document handling in Diff, Replay and NameOf.
    /// </summary>
    private static readonly Dictionary<string, IAggregateOps> Handlers = new Dictionary<string, IAggregateOps>();

    /// <summary>Decompose an edit into op records, or one replace for a legacy (pre-version) base.</summary>
    public static IReadOnlyList<OpRecord> Diff(string type, string? oldJson, string newJson)
    {
        // A null base means a new or legacy document with nothing to diff against, so it goes
        // straight to a single replace.
        if (oldJson is not null && Handlers.TryGetValue(type, out var handler))
        {
            // A base the handler cannot deserialise is treated like a legacy base rather than
            // failing the edit.
            try { return handler.Diff(oldJson, newJson); }
            catch (JsonException) { /* unparseable base: fall through to replace */ }
        }
        return new[] { Replace() };
    }

    /// <summary>Replay per-device operation logs against the server document.</summary>
    public static MergeResult Replay(string type, string? serverJson, string localJson,
                                     IReadOnlyList<OpRecord> ops)
    {
        // An operation from a newer build cannot be merged here: hold it.
        if (ops.Any(o => o.OpVersion > 1
                      || o.SchemaVersion > 1))
        {
            // Every op in the batch is held, not only the newer ones, so a batch is never
            // half-applied; the null document and true flag mark the whole merge as held.
            var held = new List<OpOutcome>();
            held.AddRange(ops.Select(o => new OpOutcome(o, ReplayResult.InvalidOperation, "unsupported op version")));
            return new MergeResult(null, held, true);
        }

        // A whole-document replace forces the document and applies no other operation.
        var replace = ops.FirstOrDefault(o => o.OpKind == "ReplaceDocument");
        if (replace is not null)
        {
            // The replace takes the local document as it stands and ignores the server copy.
            var document = localJson;
            var outcomes = new List<OpOutcome> { new(replace, ReplayResult.Applied, "whole-document replace") };
            // The other ops are reported as already applied because the local document they came
            // from already contains them.
            outcomes.AddRange(ops.Where(o => !ReferenceEquals(o, replace)).Select(o => new OpOutcome(o, ReplayResult.AlreadyApplied, null)));
            return new MergeResult(document, outcomes, false);
        }

        // No handler (an unknown aggregate type): carry the local document forward untouched.
        if (!Handlers.TryGetValue(type, out var handler))
            return new MergeResult(localJson, Array.Empty<OpOutcome>(), false);
        // The server document may be null here; the handler decides how to treat it.
        return handler.Replay(serverJson, localJson, ops);
    }

    /// <summary>Grouped change summary of an incoming edit against its base, for a held conflict.</summary>
    public static IReadOnlyList<ChangeSummary> Describe(string type, string? baseJson, string incomingJson)
    {
        // Counts are per op kind; MergeSummaryText.Lines later folds kinds into label groups.
        var summaries = new List<ChangeSummary>();
        summaries.AddRange(Diff(type, baseJson, incomingJson)
            .GroupBy(o => o.OpKind)
            .Select(g => new ChangeSummary(g.Key, g.Count())));
        return summaries;
    }

    /// <summary>
    /// The changed aggregate's name, for a merge-result message - the type/edited-item context
    /// prefix carries the platform noun, so status no longer names the edit. An unknown
    /// aggregate type reads its own "Name" from the payload; failing that, the type itself stands.
    /// </summary>
    public static string NameOf(string type, string json)
    {
        // A registered handler reads the name through its own model, so a payload that fails to
        // deserialise throws here rather than falling back.
        if (Handlers.TryGetValue(type, out var handler)) return handler.NameOf(json);
        return PayloadName(json) ?? type;
    }

    /// <summary>Read a top-level "Name" from any serialised aggregate, or null when there is none.</summary>
    private static string? PayloadName(string json)
    {
        try
        {
            // Any parse failure yields null, and NameOf then shows the type name itself.
            using var d = JsonDocument.Parse(json);
            return d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String
                && n.GetString() is { Length: > 0 } s ? s : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A whole-document replace operation covering a new or a legacy study.</summary>
    public static OpRecord Replace() => new()
    {
        BatchId = Guid.NewGuid(),
        OpKind = "ReplaceDocument",
        CreatedUtc = DateTime.UtcNow,
    };

    /// <summary>
    /// A later registration for the same type replaces the earlier handler.
    /// </summary>
    internal static void Register(string type, IAggregateOps ops) => Handlers[type] = ops;
}
