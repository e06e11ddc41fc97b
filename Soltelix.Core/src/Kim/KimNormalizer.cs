namespace Soltelix.Core.Kim;

/// <summary>
/// Clean-up applied to a loaded assessment: keeps null values and empty ids out, and gives a
/// missing grid its empty cells, so the forms and the scorer can read every field.
/// </summary>
public static class KimNormalizer
{
    public static KimAssessment Normalize(KimAssessment a)
    {
        a.Name ??= "";
        a.Header ??= new();
        a.LoadRows ??= new();
        a.Measures ??= new();
        a.Signatures ??= new();
        a.LoadRows.RemoveAll(r => r is null);
        a.Measures.RemoveAll(m => m is null);
        a.Signatures.RemoveAll(s => s is null);
        foreach (var r in a.LoadRows)
        {
            r.Name ??= "";
            if (r.Id == Guid.Empty) r.Id = Guid.NewGuid();
        }
        foreach (var m in a.Measures)
        {
            m.Text ??= "";
            m.ResponsiblePerson ??= "";
            if (m.Id == Guid.Empty) m.Id = Guid.NewGuid();
        }
        if (a.Mho is { } mho)
        {
            mho.Left ??= new bool[48];
            mho.Right ??= new bool[48];
        }
        if (a.Abp is { } abp) abp.Force ??= new bool[28];
        if (a.Bp is { } bp)
        {
            bp.Back ??= new bool[24];
            bp.Shoulders ??= new bool[12];
            bp.Legs ??= new bool[8];
            bp.Extra ??= new bool[15];
            bp.Environment ??= new bool[12];
        }
        if (a.Bm is { } bm)
        {
            bm.MovementA ??= new bool[108];
            bm.LoadNearBody ??= new bool[3];
            bm.LoadAwayFromBody ??= new bool[3];
            bm.TrunkBentOccasional ??= new bool[3];
            bm.TrunkBentFrequent ??= new bool[3];
            bm.MovementB ??= new bool[24];
        }
        return a;
    }
}
