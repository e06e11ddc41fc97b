/*
 * Holds the string names of every field-operation kind the merge layer can queue and replay,
 * grouped by the part of a document each one edits. Every value spells its own identifier letter
 * for letter, and identifiers are unique within the class, so every value is unique too. Each
 * group mixes Add/Remove kinds for collection items with Set or Rename kinds for single fields.
 * Because these are const strings, C# copies each value into every assembly that reads it, so a
 * changed value takes effect there only after that assembly is rebuilt.
 */
namespace CyteMex.Data.Merge;

/// <summary>
/// The aggregate field-operation kinds persisted in OpRecord.Kind. Strings are the
/// wire/storage format — never rename one (old tablets' queues carry them).
/// </summary>
public static class OpKinds
{
    /// <summary>
    /// The only kind that is not placed under a section comment. Its name carries no aggregate or
    /// field part, unlike every kind below.
    /// </summary>
    public const string ReplaceDocument = "ReplaceDocument";

    // Analysis header.
    public const string RenameAnalysis = "RenameAnalysis";
    /// <summary>
    /// Purge flags exist as three separate kinds: here for Analysis, then SetStudyPurged and
    /// SetZ2Purged. Each aggregate's op is its own string and cannot stand in for another's.
    /// </summary>
    public const string SetAnalysisPurged = "SetAnalysisPurged";
    public const string SetAnalysisExternalRef = "SetAnalysisExternalRef";

    // Captured events.
    public const string AddCapturedEvent = "AddCapturedEvent";
    /// <summary>
    /// Add and Remove are distinct kinds, so one document's queue may hold both for the same
    /// captured event. Ops are replayed in ascending order, so an Add queued after a Remove replays
    /// after it.
    /// </summary>
    public const string RemoveCapturedEvent = "RemoveCapturedEvent";
    public const string SetEventClassification = "SetEventClassification";
    public const string SetEventPerformance = "SetEventPerformance";
    public const string SetEventTimestamp = "SetEventTimestamp";
    public const string SetEventConnected = "SetEventConnected";
    public const string SetEventExclusive = "SetEventExclusive";
    public const string SetEventOverride = "SetEventOverride";
    public const string SetEventDescription = "SetEventDescription";
    /// <summary>
    /// Event order has its own kind, separate from SetEventTimestamp. A change to an event's index
    /// and a change to its time are two independent ops.
    /// </summary>
    public const string SetEventIndex = "SetEventIndex";

    // Deleted-event log.
    public const string AddDeletedEvent = "AddDeletedEvent";
    /// <summary>
    /// This log has only Add and Remove kinds, so an entry in it can be inserted or taken out but
    /// has no field-level edit.
    /// </summary>
    public const string RemoveDeletedEvent = "RemoveDeletedEvent";

    // SDD classification system + activities.
    public const string AddSddActivity = "AddSddActivity";
    public const string RemoveSddActivity = "RemoveSddActivity";
    public const string RenameSddActivity = "RenameSddActivity";
    public const string SetSddActivityScope = "SetSddActivityScope";
    /// <summary>
    /// Activities get Scope and Tag kinds. Systems below get Scope, Kind and Description but no
    /// Tag, so a tag edit on a system has no kind to carry it.
    /// </summary>
    public const string SetSddActivityTag = "SetSddActivityTag";
    public const string AddSddSystem = "AddSddSystem";
    public const string RemoveSddSystem = "RemoveSddSystem";
    public const string RenameSddSystem = "RenameSddSystem";
    public const string SetSddSystemScope = "SetSddSystemScope";
    public const string SetSddSystemKind = "SetSddSystemKind";
    public const string SetSddSystemDescription = "SetSddSystemDescription";

    // Study header.
    public const string RenameStudy = "RenameStudy";
    /// <summary>
    /// The study header has Rename and Set kinds but no Add or Remove, as with the other header
    /// sections.
    /// </summary>
    public const string SetStudyPurged = "SetStudyPurged";
    public const string SetStudyConfidence = "SetStudyConfidence";
    public const string SetStudyRecordingMode = "SetStudyRecordingMode";
    public const string SetStudyAutoAdvance = "SetStudyAutoAdvance";

    // MMA catalogue.
    public const string AddMmaActivity = "AddMmaActivity";
    public const string RemoveMmaActivity = "RemoveMmaActivity";
    public const string RenameMmaActivity = "RenameMmaActivity";
    public const string SetMmaActivityTag = "SetMmaActivityTag";
    /// <summary>
    /// Category is the one field edit besides Tag and Rename that an MMA activity can carry.
    /// </summary>
    public const string SetMmaActivityCategory = "SetMmaActivityCategory";

    // Observation points.
    public const string AddObservationPoint = "AddObservationPoint";
    public const string RemoveObservationPoint = "RemoveObservationPoint";
    /// <summary>
    /// Observation points can be renamed. The observations that follow have no Rename or Set kind
    /// at all.
    /// </summary>
    public const string RenameObservationPoint = "RenameObservationPoint";

    // Observations.
    public const string AddObservation = "AddObservation";
    /// <summary>
    /// Only insertion and removal are expressible for observations, so any change inside one has no
    /// dedicated kind.
    /// </summary>
    public const string RemoveObservation = "RemoveObservation";

    // Circuit measurements.
    public const string AddCircuit = "AddCircuit";
    public const string RemoveCircuit = "RemoveCircuit";
    public const string RenameCircuit = "RenameCircuit";
    /// <summary>
    /// A circuit's points are edited through this one kind rather than through per-point Add and
    /// Remove kinds.
    /// </summary>
    public const string SetCircuitPoints = "SetCircuitPoints";

    // Z2 analysis header.
    public const string RenameZ2Analysis = "RenameZ2Analysis";
    /// <summary>
    /// Mirrors the Analysis header, with its own Rename and purge kinds under separate strings.
    /// </summary>
    public const string SetZ2Purged = "SetZ2Purged";

    // Z2 sections.
    public const string AddZ2Section = "AddZ2Section";
    public const string RemoveZ2Section = "RemoveZ2Section";
    public const string SetZ2SectionName = "SetZ2SectionName";
    public const string SetZ2SectionPoint = "SetZ2SectionPoint";
    /// <summary>
    /// Section order is an independent field op, apart from the name and point edits above it.
    /// </summary>
    public const string SetZ2SectionOrder = "SetZ2SectionOrder";
    public const string SetZ2SectionQuantity = "SetZ2SectionQuantity";
    public const string SetZ2SectionRating = "SetZ2SectionRating";
    public const string SetZ2SectionEpsilon = "SetZ2SectionEpsilon";
    public const string SetZ2SectionTag = "SetZ2SectionTag";
    public const string SetZ2SectionEvaluate = "SetZ2SectionEvaluate";
    public const string SetZ2SectionSumTimes = "SetZ2SectionSumTimes";
    public const string SetZ2SectionGraphMin = "SetZ2SectionGraphMin";
    public const string SetZ2SectionGraphMax = "SetZ2SectionGraphMax";
    public const string SetZ2SectionTypeRef = "SetZ2SectionTypeRef";
    public const string SetZ2SectionTimeType = "SetZ2SectionTimeType";
    /// <summary>
    /// The time type and its note are separate kinds, so editing one leaves the other untouched.
    /// </summary>
    public const string SetZ2SectionTimeTypeNote = "SetZ2SectionTimeTypeNote";

    // Z2 measurements.
    public const string AddZ2Measurement = "AddZ2Measurement";
    public const string RemoveZ2Measurement = "RemoveZ2Measurement";
    /// <summary>
    /// Moving a measurement to another section is a single field edit. It is not expressed as a
    /// Remove followed by an Add.
    /// </summary>
    public const string SetZ2MeasurementSection = "SetZ2MeasurementSection";
    public const string SetZ2MeasurementCycle = "SetZ2MeasurementCycle";
    public const string SetZ2MeasurementFrame = "SetZ2MeasurementFrame";
    public const string SetZ2MeasurementPerformance = "SetZ2MeasurementPerformance";
    public const string SetZ2MeasurementQuantity = "SetZ2MeasurementQuantity";
    public const string SetZ2MeasurementValid = "SetZ2MeasurementValid";
    public const string SetZ2MeasurementUseForEpsilon = "SetZ2MeasurementUseForEpsilon";

    // Z2 parameters and per-pair bindings.
    public const string AddZ2Parameter = "AddZ2Parameter";
    public const string RemoveZ2Parameter = "RemoveZ2Parameter";
    public const string SetZ2ParameterName = "SetZ2ParameterName";
    public const string SetZ2ParameterUnit = "SetZ2ParameterUnit";
    public const string SetZ2ParameterDefault = "SetZ2ParameterDefault";
    public const string SetZ2ParameterSymbol = "SetZ2ParameterSymbol";
    /// <summary>
    /// Per-pair bindings are kept apart from SetZ2ParameterDefault. This kind sets a default for
    /// one section and parameter pair.
    /// </summary>
    public const string SetZ2SectionParameterDefault = "SetZ2SectionParameterDefault";
    /// <summary>
    /// This kind sets the value for one measurement and parameter pair, separate from both defaults
    /// above.
    /// </summary>
    public const string SetZ2MeasurementParameterValue = "SetZ2MeasurementParameterValue";

    // Z2 header fields.
    public const string SetZ2RecoveryAllowance = "SetZ2RecoveryAllowance";
    public const string SetZ2PersonalAllowance = "SetZ2PersonalAllowance";
    public const string SetZ2OtherAllowances = "SetZ2OtherAllowances";
    public const string SetZ2SetupTime = "SetZ2SetupTime";
    /// <summary>
    /// Header fields are plain Set kinds. Note that SetZ2HeaderWorker differs from
    /// AddZ2HeaderWorker and RemoveZ2HeaderWorker further down, which edit the scope list.
    /// </summary>
    public const string SetZ2HeaderPartName = "SetZ2HeaderPartName";
    public const string SetZ2HeaderOrderNumber = "SetZ2HeaderOrderNumber";
    public const string SetZ2HeaderWorker = "SetZ2HeaderWorker";
    public const string SetZ2HeaderDepartment = "SetZ2HeaderDepartment";
    public const string SetZ2HeaderCostCenter = "SetZ2HeaderCostCenter";
    public const string SetZ2HeaderAnalyst = "SetZ2HeaderAnalyst";
    public const string SetZ2HeaderReviewer = "SetZ2HeaderReviewer";
    public const string SetZ2HeaderApprover = "SetZ2HeaderApprover";
    public const string SetZ2HeaderNotes = "SetZ2HeaderNotes";
    public const string SetZ2HeaderExternalRef = "SetZ2HeaderExternalRef";
    public const string SetZ2HeaderStudyNumber = "SetZ2HeaderStudyNumber";
    public const string SetZ2HeaderWorkOrderName = "SetZ2HeaderWorkOrderName";
    public const string SetZ2HeaderWorkplaceNumber = "SetZ2HeaderWorkplaceNumber";
    public const string SetZ2HeaderOrderQuantity = "SetZ2HeaderOrderQuantity";
    /// <summary>
    /// Recording date, start and end are three separate kinds, so each can change without the
    /// others.
    /// </summary>
    public const string SetZ2HeaderRecordingDate = "SetZ2HeaderRecordingDate";
    public const string SetZ2HeaderRecordingStart = "SetZ2HeaderRecordingStart";
    public const string SetZ2HeaderRecordingEnd = "SetZ2HeaderRecordingEnd";
    public const string SetZ2HeaderTechnologyMethod = "SetZ2HeaderTechnologyMethod";
    public const string SetZ2HeaderEnvironment = "SetZ2HeaderEnvironment";
    public const string SetZ2HeaderRewardMode = "SetZ2HeaderRewardMode";
    public const string SetZ2HeaderWorkQuality = "SetZ2HeaderWorkQuality";
    public const string SetZ2HeaderReviewedDate = "SetZ2HeaderReviewedDate";
    public const string SetZ2HeaderApprovedDate = "SetZ2HeaderApprovedDate";
    public const string SetZ2HeaderValidFrom = "SetZ2HeaderValidFrom";
    public const string SetZ2HeaderValidTo = "SetZ2HeaderValidTo";
    /// <summary>
    /// These comment kinds differ only by their short infixes. Keep each string exactly as written,
    /// because a one-letter change makes a different kind.
    /// </summary>
    public const string SetZ2HeaderTgComment = "SetZ2HeaderTgComment";
    public const string SetZ2HeaderTerComment = "SetZ2HeaderTerComment";
    public const string SetZ2HeaderTvComment = "SetZ2HeaderTvComment";
    public const string SetZ2HeaderOtherComment = "SetZ2HeaderOtherComment";
    public const string SetZ2HeaderTe1Comment = "SetZ2HeaderTe1Comment";
    public const string SetZ2HeaderTrComment = "SetZ2HeaderTrComment";

    // Z2 time components.
    public const string AddZ2TimeComponent = "AddZ2TimeComponent";
    public const string RemoveZ2TimeComponent = "RemoveZ2TimeComponent";
    public const string SetZ2TimeComponentName = "SetZ2TimeComponentName";
    public const string SetZ2TimeComponentValue = "SetZ2TimeComponentValue";
    public const string SetZ2TimeComponentBasis = "SetZ2TimeComponentBasis";
    /// <summary>
    /// The two worker-practice kinds sit under time components, yet their names carry no
    /// TimeComponent part.
    /// </summary>
    public const string SetZ2WorkerPracticeSimilar = "SetZ2WorkerPracticeSimilar";
    public const string SetZ2WorkerPracticeMachine = "SetZ2WorkerPracticeMachine";

    // Z2 scope lines.
    public const string AddZ2HeaderPart = "AddZ2HeaderPart";
    public const string RemoveZ2HeaderPart = "RemoveZ2HeaderPart";
    public const string AddZ2HeaderWorker = "AddZ2HeaderWorker";
    public const string RemoveZ2HeaderWorker = "RemoveZ2HeaderWorker";
    public const string AddZ2HeaderEquipment = "AddZ2HeaderEquipment";
    public const string RemoveZ2HeaderEquipment = "RemoveZ2HeaderEquipment";
    /// <summary>
    /// The Id variants are distinct from SetZ2HeaderDepartment and SetZ2HeaderCostCenter above.
    /// Both the text field and the Id field have their own kind.
    /// </summary>
    public const string SetZ2HeaderDepartmentId = "SetZ2HeaderDepartmentId";
    public const string SetZ2HeaderCostCenterId = "SetZ2HeaderCostCenterId";
    public const string SetZ2HeaderStandardTaskId = "SetZ2HeaderStandardTaskId";

    // Z2 interruption log.
    public const string AddZ2Interruption = "AddZ2Interruption";
    public const string RemoveZ2Interruption = "RemoveZ2Interruption";
    public const string SetZ2InterruptionStart = "SetZ2InterruptionStart";
    public const string SetZ2InterruptionStop = "SetZ2InterruptionStop";
    public const string SetZ2InterruptionDescription = "SetZ2InterruptionDescription";
    public const string SetZ2InterruptionCounted = "SetZ2InterruptionCounted";
    /// <summary>
    /// The interruption group is a field edit like start, stop, description and counted. Each has
    /// its own kind.
    /// </summary>
    public const string SetZ2InterruptionGroup = "SetZ2InterruptionGroup";

    // Master tables (categories + entries).
    public const string AddCategory = "AddCategory";
    public const string RemoveCategory = "RemoveCategory";
    public const string SetCategoryCode = "SetCategoryCode";
    public const string SetCategoryName = "SetCategoryName";
    /// <summary>
    /// Master entries are managed apart from categories, with their own Add and Remove kinds.
    /// </summary>
    public const string AddMasterEntry = "AddMasterEntry";
    public const string RemoveMasterEntry = "RemoveMasterEntry";
    public const string SetMasterEntryCode = "SetMasterEntryCode";
    public const string SetMasterEntryName = "SetMasterEntryName";
    public const string SetMasterEntryActive = "SetMasterEntryActive";
    /// <summary>
    /// A single master entry carries many optional field kinds, from code and name through the
    /// person-related and equipment-related ones that follow.
    /// </summary>
    public const string SetMasterEntryReferenceStudyId = "SetMasterEntryReferenceStudyId";
    public const string SetMasterEntryFirstName = "SetMasterEntryFirstName";
    public const string SetMasterEntryLastName = "SetMasterEntryLastName";
    public const string SetMasterEntryPersonalId = "SetMasterEntryPersonalId";
    public const string SetMasterEntryGender = "SetMasterEntryGender";
    public const string SetMasterEntryAge = "SetMasterEntryAge";
    public const string SetMasterEntryPreparationNumber = "SetMasterEntryPreparationNumber";
    public const string SetMasterEntryYearBuilt = "SetMasterEntryYearBuilt";
    public const string SetMasterEntryTechnicalState = "SetMasterEntryTechnicalState";
    public const string SetMasterEntryMaterial = "SetMasterEntryMaterial";
    public const string SetMasterEntryInitialState = "SetMasterEntryInitialState";
    public const string SetMasterEntryDrawingNumber = "SetMasterEntryDrawingNumber";
    public const string SetMasterEntryMaterialNumber = "SetMasterEntryMaterialNumber";
    /// <summary>
    /// Last kind listed. A new kind needs a new constant whose value is not used by any existing
    /// one, and existing values must stay unchanged.
    /// </summary>
    public const string SetMasterEntryDimensions = "SetMasterEntryDimensions";
}
