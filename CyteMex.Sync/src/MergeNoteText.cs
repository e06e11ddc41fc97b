namespace CyteMex.Sync;

/// <summary>マージ結果に対応するノート行（置換キー・文書名・件数）。</summary>
public sealed record MergeNoteLine(string Key, string DocumentName, int Count);

/// <summary>MergeNote → ノート行（種類・置換キー・件数）の生成。Fatal 時は fatal 行のみ（Count は使わない）。</summary>
public static class MergeNoteText
{
    public static IReadOnlyList<MergeNoteLine> Lines(MergeNote n)
    {
        if (n.Fatal) return new[] { new MergeNoteLine("sync.merge.note.fatal", n.DocumentName, 0) };
        List<MergeNoteLine> lines = new();
        if (n.Applied > 0) lines.Add(new MergeNoteLine("sync.merge.note.merged", n.DocumentName, n.Applied));
        if (n.Conflicts > 0) lines.Add(new MergeNoteLine("sync.merge.note.conflicts", n.DocumentName, n.Conflicts));
        if (n.Skipped > 0) lines.Add(new MergeNoteLine("sync.merge.note.skipped", n.DocumentName, n.Skipped));
        if (n.Lost) lines.Add(new MergeNoteLine("sync.merge.note.lost", n.DocumentName, 0));
        return lines;
    }
}
