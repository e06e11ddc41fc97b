namespace Soltelix.Core.Z2;

/// <summary>
/// Строка сравнительной таблицы Z2.
/// </summary>
public sealed record Z2ComparisonSection(
    string Name,
    int Order,
    double SubjectSeconds,
    double ReferenceSeconds,
    double Percent,
    double SubjectRating);
