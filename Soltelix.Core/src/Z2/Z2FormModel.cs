/*
 * Builds the display model of a study's cycle matrix, with one row per section in Order and one
 * column per distinct cycle number. Each cell is null or holds that measurement's figures. Working
 * seconds and interruption overlap are first computed for every measurement and then looked up per
 * cell. Section averages come from Z2Statistics.ComputeSections. Each row's own sum, count and
 * rate sum take only cells that are valid and pass Z2Statistics.InBand. Parameters are listed
 * analysis-wide first, then each section's own.
 */
using Soltelix.Core.Categories;
using Soltelix.Core.Sync;

namespace Soltelix.Core.Z2;

public sealed record Z2FormModel(
    IReadOnlyList<int> Cycles,
    IReadOnlyList<Z2FormRow> Rows,
    double TotalNormalTimeSeconds,
    IReadOnlyList<Z2Parameter> Parameters);

// Ported from Z2FormBuilder.cs.
// Resolves per-cell data from a Z2Analysis without touching persistence.
public static class Z2FormBuilder
{
    public static Z2FormModel Build(Z2Analysis analysis)
    {
        // Every cycle number that occurs, ascending; sections may lack some cycles
        List<int> cycles = analysis.Measurements
            .Select(m => m.CycleNumber)
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        List<Z2Section> sections = analysis.Sections.OrderBy(s => s.Order).ToList();

        Dictionary<Guid, double> work = new Dictionary<Guid, double>();
        Dictionary<Guid, bool> overlap = new Dictionary<Guid, bool>();
        // The previous measurement is the one before in list order, whatever its section; the
        // first has none, so its window starts at 0.
        for (int i = 0; i < analysis.Measurements.Count; i++)
        {
            Z2Measurement cur = analysis.Measurements[i];
            Z2Measurement? prev = i > 0 ? analysis.Measurements[i - 1] : null;
            work[cur.Id] = Z2Statistics.WorkingSeconds(cur, prev, analysis.Interruptions);
            double prevFrame = prev?.FrameSeconds ?? 0;
            // A cell overlaps when a counted interruption starts in [previous frame, current
            // frame): with frames 30 and 55, a start at 40 counts, but a start at 55 does not.
            overlap[cur.Id] = analysis.Interruptions.Any(x =>
                x.Counted && x.StartSeconds >= prevFrame && x.StartSeconds < cur.FrameSeconds);
        }

        Dictionary<Guid, Z2SectionResult> summaries =
            Z2Statistics.ComputeSections(analysis).ToDictionary(r => r.SectionId);

        List<Z2FormRow> rows = new List<Z2FormRow>();

        foreach (Z2Section sec in sections)
        {
            List<Z2FormCell?> cells = new List<Z2FormCell?>();
            int sum = 0;
            int counted = 0;
            double rateSum = 0;

            foreach (int cyc in cycles)
            {
                // If several measurements share a section and cycle, only the first in list order
                // fills the cell.
                Z2Measurement? m = analysis.Measurements.FirstOrDefault(x => x.SectionId == sec.Id && x.CycleNumber == cyc);
                if (m == null)
                {
                    cells.Add(null);
                    continue;
                }
                double secondsWorked = work[m.Id];
                // A zero or negative quantity is treated as 1, so the rate never divides by zero;
                // 12 s with quantity 0 adds 12 to the rate sum.
                double trueQuantity = m.Quantity > 0 ? m.Quantity : 1;
                bool beyondEpsilon = !m.Valid || !Z2Statistics.InBand(sec, secondsWorked);
                cells.Add(new Z2FormCell(
                    m.Performance, m.Quantity, secondsWorked, m.FrameSeconds,
                    overlap[m.Id], m.Id, beyondEpsilon,
                    new Dictionary<Guid, double>(m.ParameterValues)));
                if (!beyondEpsilon)
                {
                    sum += m.Performance;
                    rateSum += secondsWorked / trueQuantity;
                    counted++;
                }
            }

            double avgP = 0, avgT = 0, np = 0;
            // A section with no computed summary keeps zero averages and zero normal time.
            if (summaries.TryGetValue(sec.Id, out Z2SectionResult? res))
            { avgP = res.AvgPerformance; avgT = res.AvgTimePerUnitSeconds; np = res.NormalTimePerUnitSeconds; }
            rows.Add(new Z2FormRow(sec, cells, sum, counted, rateSum, avgP, avgT, np, Z2Parameters.ForSection(analysis, sec.Id)));
        }

        // Analysis-wide first, then each section's own, in section order.
        List<Z2Parameter> parameters = analysis.Parameters
            .Where(p => p.SectionId == null)
            .Concat(rows.SelectMany(r => r.Parameters.Where(p => p.SectionId == r.Section.Id)))
            .ToList();

        return new Z2FormModel(cycles, rows, Z2Statistics.CycleTimeSeconds(analysis), parameters);
    }
}
