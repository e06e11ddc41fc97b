using System;
using System.Collections.Generic;
using System.Linq;
using CyteMex.Data;
using CyteMex.Data.Merge;

namespace CyteMex.Data.Merge;

/// <summary>
/// Classifies a changed-aggregate summary line into a LOCALISED label. The classification is
/// platform logic (which group a change belongs to); only the group LABELS go through the
/// portable string table, keeping the merge-message build catalog-agnostic.
/// </summary>
public static class MergeSummaryText
{
    /// <summary>Key for the optional "…and N more" tail line.</summary>
    public const string MoreKey = "sync.merge.more";

    /// <summary>Map an op kind to its group's string key.</summary>
    public static string GroupKey(string opKind) => opKind switch
    {
        "ReplaceDocument" => "sync.merge.g.replace",
        "SetEventClassification" => "sync.merge.g.classify",
        "AddCapturedEvent" or "AddZ2Measurement" or "AddObservation" => "sync.merge.g.captured",
        "RemoveCapturedEvent" or "RemoveZ2Measurement" or "RemoveObservation" => "sync.merge.g.capturedRemoved",
        "RenameZ2Analysis" or "RenameAnalysis" or "RenameStudy" => "sync.merge.g.rename",
        "RemoveCategory" => "sync.merge.g.catalogRemoved",
        "SetCategoryCode" or "SetCategoryName" or "AddCategory" => "sync.merge.g.catalog",
        "RemoveMasterEntry" => "sync.merge.g.masterdataRemoved",
        "AddMasterEntry" or "SetMasterEntryCode" or "SetMasterEntryName" or "SetMasterEntryActive" => "sync.merge.g.masterdata",
        "SetZ2MeasurementValid" or "SetZ2MeasurementUseForEpsilon" => "sync.merge.g.validity",
        "SetZ2RecoveryAllowance" or "SetZ2PersonalAllowance" or "SetZ2SetupTime" or "SetZ2OtherAllowances" => "sync.merge.g.allowances",
        _ when opKind.StartsWith("Set") && (opKind.EndsWith("Tag") || opKind.EndsWith("Override")) => "sync.merge.g.tags",
        _ when opKind.StartsWith("Add") => "sync.merge.g.added",
        _ when opKind.StartsWith("Remove") => "sync.merge.g.removed",
        _ => "sync.merge.g.fields",
    };

    /// <summary>Group the changes, order by count, cap at five groups with a remainder line.</summary>
    public static IReadOnlyList<(string Key, int Count)> Lines(IReadOnlyList<ChangeSummary> changes)
    {
        // Changes are grouped by label key rather than by op kind, so several kinds that map to
        // one group sum their counts into a single line; for example, 3 AddCapturedEvent and 2
        // AddObservation give one captured line of 5.
        var lines = changes.GroupBy(c => GroupKey(c.Kind))
            .Select(g => (Key: g.Key, Count: g.Sum(c => c.Count)))
            .OrderByDescending(l => l.Count)
            .ToList();
        // Up to five groups come back unchanged; with seven groups counted 9, 6, 4, 3, 2, 2 and 1,
        // the first five stay and a sixth line of MoreKey carries 2 + 1 = 3.
        if (lines.Count <= 5) return lines;
        // The remainder counts individual changes, not groups, so the tail reads as the number of
        // further edits.
        var rest = lines.Skip(5).Sum(l => l.Count);
        var capped = new List<(string Key, int Count)>(lines.Take(5));
        // The tail line is always last, whatever its count, so it is never sorted in among the
        // groups.
        capped.Add((MoreKey, rest));
        return capped;
    }
}
