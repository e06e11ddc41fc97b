using System.Text.Json.Serialization;

namespace Soltelix.Core.Kim;

/// <summary>
/// One KIM assessment, saved whole as one document: header, screening, the input of each chosen
/// method (null = method not chosen), load rows, measures and signatures.
/// </summary>
public sealed class KimAssessment
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool Purged { get; set; }
    public KimHeader Header { get; set; } = new();
    public KimScreening? Screening { get; set; }
    public KimLhc? Lhc { get; set; }
    public KimPp? Pp { get; set; }
    public KimMho? Mho { get; set; }
    public KimAbp? Abp { get; set; }
    public KimBp? Bp { get; set; }
    public KimBm? Bm { get; set; }
    public List<KimLoadRow> LoadRows { get; set; } = new();
    public List<KimMeasure> Measures { get; set; } = new();
    public List<KimSignature> Signatures { get; set; } = new();

    /// <summary>Signed as soon as any role has signed; derived, so not serialised.</summary>
    [JsonIgnore]
    public bool IsSigned => Signatures.Count > 0;

    public bool Has(KimMethod m) => m switch
    {
        KimMethod.Lhc => Lhc is not null,
        KimMethod.Pp => Pp is not null,
        KimMethod.Mho => Mho is not null,
        KimMethod.Abp => Abp is not null,
        KimMethod.Bp => Bp is not null,
        KimMethod.Bm => Bm is not null,
        _ => false,
    };

    /// <summary>Adds an empty input for the method; an existing one is kept.</summary>
    public void AddBlank(KimMethod m)
    {
        switch (m)
        {
            case KimMethod.Lhc: Lhc ??= new(); break;
            case KimMethod.Pp: Pp ??= new(); break;
            case KimMethod.Mho: Mho ??= new(); break;
            case KimMethod.Abp: Abp ??= new(); break;
            case KimMethod.Bp: Bp ??= new(); break;
            case KimMethod.Bm: Bm ??= new(); break;
        }
    }

    public void Remove(KimMethod m)
    {
        switch (m)
        {
            case KimMethod.Lhc: Lhc = null; break;
            case KimMethod.Pp: Pp = null; break;
            case KimMethod.Mho: Mho = null; break;
            case KimMethod.Abp: Abp = null; break;
            case KimMethod.Bp: Bp = null; break;
            case KimMethod.Bm: Bm = null; break;
        }
    }

    public KimLoadRow AddLoadRow()
    {
        var row = new KimLoadRow { Id = Guid.NewGuid() };
        LoadRows.Add(row);
        return row;
    }

    public bool RemoveLoadRow(Guid id) => LoadRows.RemoveAll(r => r.Id == id) > 0;

    public KimMeasure AddMeasure()
    {
        var measure = new KimMeasure { Id = Guid.NewGuid() };
        Measures.Add(measure);
        return measure;
    }

    public bool RemoveMeasure(Guid id) => Measures.RemoveAll(m => m.Id == id) > 0;

    public void AddScreening() => Screening ??= new();

    public void RemoveScreening() => Screening = null;

    public KimSignature? Signature(KimSignatureKind kind) => Signatures.FirstOrDefault(s => s.Kind == kind);

    /// <summary>
    /// Signs one role with a PNG picture. False when the role is already signed or the picture is
    /// empty or larger than <see cref="KimSignature.MaxPngBytes"/>.
    /// </summary>
    public bool Sign(KimSignatureKind kind, Guid userId, string name, byte[] png, DateTime utc)
    {
        if (Signature(kind) is not null || png is null || png.Length == 0 || png.Length > KimSignature.MaxPngBytes)
            return false;
        Signatures.Add(new KimSignature
        {
            Kind = kind, UserId = userId, DisplayName = name,
            PngBase64 = Convert.ToBase64String(png), SignedUtc = utc,
        });
        return true;
    }

    public bool RemoveSignature(KimSignatureKind kind) => Signatures.RemoveAll(s => s.Kind == kind) > 0;

    public void ClearSignatures() => Signatures.Clear();
}
