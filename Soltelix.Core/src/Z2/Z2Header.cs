using Soltelix.Core.Categories;
using Soltelix.Core.Sync;

namespace Soltelix.Core.Z2;

// Ported from Z2Header.cs.
public sealed class Z2TimeComponent
{
    public Guid Id { get; set; }
    /// <summary>Value in minutes</summary>
    public double ValueMinutes { get; set; }
    public string Name { get; set; } = "";
    public string Basis { get; set; } = "";
}

/// <summary>
/// Free-text practice answers for one worker.
/// </summary>
public sealed class Z2WorkerPractice
{
    public string SimilarWork { get; set; } = "";
    public string MachineWork { get; set; } = "";
}

/// <summary>General header data for a Z2 study</summary>
public sealed class Z2Header
{
    /// <summary>How the client refers to the part: a folder-hierarchical identifier, e.g. "1.4.2"</summary>
    public string? ExternalRef { get; set; }

    public string PartName { get; set; } = "";
    public string OrderNumber { get; set; } = "";          // work-order
    public string Worker { get; set; } = "";               // free text
    public string Department { get; set; } = "";           // free text
    public string CostCenter { get; set; } = "";           // free text
    public string Analyst { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public string Approver { get; set; } = "";
    public string Notes { get; set; } = "";

    // Standard-form header fields.
    public string WorkOrderName { get; set; } = "";
    public string WorkplaceNumber { get; set; } = "";
    public string OrderQuantity { get; set; } = "";        // "400 pcs"
    public string TechnologyMethod { get; set; } = "";
    public string EnvironmentInfluences { get; set; } = "";
    public string RewardMode { get; set; } = "";
    public string WorkQuality { get; set; } = "";

    public string TgComment { get; set; } = "";
    public string TerComment { get; set; } = "";
    public string TvComment { get; set; } = "";
    public string OtherAllowancesComment { get; set; } = "";
    public string Te1Comment { get; set; } = "";

    public string TrComment { get; set; } = "";

    /// <summary>
    /// Values are in minutes, unlike the seconds used elsewhere in the study.
    /// </summary>
    public List<Z2TimeComponent> TimeComponents { get; set; } = new List<Z2TimeComponent>();

    // Part report, attendance. Ids point into the site's reference lists;
    // the names above are the snapshot.
    public List<Guid> PartIds { get; set; } = new List<Guid>();
    public List<Guid> WorkerIds { get; set; } = new List<Guid>();
    /// <summary>Machines or other technology, from equipment list</summary>
    public List<Guid> EquipmentIds { get; set; } = new List<Guid>();

    /// <summary>Part report footer, per attending worker</summary>
    public Dictionary<Guid, Z2WorkerPractice> WorkerPractice { get; set; } = new Dictionary<Guid, Z2WorkerPractice>();

    public Guid? DepartmentId { get; set; }
    public Guid? CostCenterId { get; set; }
    public Guid? StandardTaskId { get; set; }

    public int? StudyNumber { get; set; }

    public DateTime? RecordingDate { get; set; }
    public DateTime? RecordingStart { get; set; }
    public DateTime? RecordingEnd { get; set; }
    public DateTime? ReviewedDate { get; set; }
    public DateTime? ApprovedDate { get; set; }

    // Part report, validity window.
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }

    /// <summary>Deep copy through the sync representation, so new fields are carried along without a hand-written twin.</summary>
    public Z2Header Clone()
        => SyncJson.Deserialize<Z2Header>(SyncJson.Serialize(this));
}
