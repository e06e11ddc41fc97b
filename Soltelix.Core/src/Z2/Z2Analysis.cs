/*
 * Holds one Z2 analysis: its sections, the measurements and parameters that point to sections
 * through SectionId, its interruptions, a header, and allowance and setup values.
 */
using System;
using System.Collections.Generic;

namespace Soltelix.Core.Z2;

/// <summary>
/// Анализ Z2.
/// </summary>
public sealed class Z2Analysis
{
    /// <summary>
    /// StudyDuplicator.Reidentify sets this id when duplicating and also replaces every section,
    /// measurement and interruption id.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public List<Z2Section> Sections { get; set; } = new();
    public List<Z2Measurement> Measurements { get; set; } = new();
    public List<Z2Interruption> Interruptions { get; set; } = new();
    public List<Z2Parameter> Parameters { get; set; } = new();

    public Z2Header Header { get; set; } = new();

    public bool Purged { get; set; }

    public double RecoveryAllowancePercent { get; set; }

    public double PersonalAllowancePercent { get; set; }

    public double OtherAllowancesSeconds { get; set; }

    public double SetupTimeSeconds { get; set; }
}
