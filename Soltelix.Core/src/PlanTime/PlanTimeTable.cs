using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

/// <summary>A table of seconds: one parameter runs over the rows, an optional second over the columns, and
/// each cell holds seconds or null. <see cref="Capped"/> marks a table that was cut off.</summary>
public sealed record PlanTimeTable(Guid RowParameterId, IReadOnlyList<double> Rows, Guid? ColumnParameterId, IReadOnlyList<double> Columns, double?[,] Seconds, bool Capped);
