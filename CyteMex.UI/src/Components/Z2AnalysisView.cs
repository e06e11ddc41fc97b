/*
 * Builds the SVG markup for the analysis view's charts: a graph of transitions between sections, a
 * Gantt chart, a results bar or pie chart, and a scatter of one section's readings. It also
 * handles result-row selection and copying a chart image. Each chart method reads the current
 * _analysis and the view's mode fields, and returns a MarkupString that is empty when there is no
 * analysis or nothing to draw. Numbers go through Pct, so decimals use a dot under any culture,
 * and most text labels are HtmlEncoded before they enter the markup. Per-segment times come from
 * SegTi, and CopyChart finds a chart by the svg id set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Components
{
    public partial class Z2AnalysisView : ComponentBase, IDisposable
    {
        // T_i posameznega segmenta (nikoli negativen).
        double SegTi(Guid measurementId)
            => Math.Max(_tiById.GetValueOrDefault(measurementId), 0);

        /// <summary>
        /// Sums the clamped segment times per section over all measurements, and returns an empty
        /// dictionary when _analysis is null. A missing key starts at 0, so segments of 2.5 and 1.0
        /// in one section give 3.5. Sections without measurements get no entry at all.
        /// </summary>
        Dictionary<Guid, double> SectionTiTotals()
        {
            var d = new Dictionary<Guid, double>();
            if (_analysis is not null)
                foreach (var m in _analysis.Measurements)
                    d[m.SectionId] = d.GetValueOrDefault(m.SectionId) + SegTi(m.Id);
            return d;
        }

        // Decimalko v SVG/HTML vedno s piko, ne glede na kulturo te naprave.
        static string Pct(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // Prehodi odsek->odsek po vrstnem redu meritev:
        // prejšnji segment -> ta segment.
        Dictionary<(Guid From, Guid To), int> Transitions()
        {
            // Counts consecutive pairs in measurement order. For sections A, A, B, A the result is
            // (A,A)=1, (A,B)=1 and (B,A)=1. With fewer than two measurements the loop never runs
            // and the result is empty.
            var d = new Dictionary<(Guid, Guid), int>();
            if (_analysis is null) return d;
            var meas = _analysis.Measurements;
            for (int i = 1; i < meas.Count; i++)
            {
                var key = (meas[i - 1].SectionId, meas[i].SectionId);
                d[key] = d.GetValueOrDefault(key) + 1;
            }
            return d;
        }

        // Geometrija puščice odseka A->B: pot loka (skozi nadzorno točko) in položaj
        // oznake prehoda. Za A=B je to samo-zanka nad odsekom.
        static (string Pot, double Kx, double Ky) EdgeGeometry(double ax, double ay, double bx, double by, double nodeR)
        {
            // Points closer than half a unit on both axes count as the same node. This sends them
            // to the self-loop branch, so the length below is never zero when it is used as a
            // divisor.
            if (Math.Abs(ax - bx) < 0.5 && Math.Abs(ay - by) < 0.5)
            {
                // samo-zanka: nad odsekom
                string pot = $"M {Pct(ax - 7)},{Pct(ay - nodeR + 2)} C {Pct(ax - 46)},{Pct(ay - nodeR - 46)} {Pct(ax + 46)},{Pct(ay - nodeR - 46)} {Pct(ax + 7)},{Pct(ay - nodeR + 2)}";
                // The cubic loop runs from 7 units left of the circle's top to 7 units right of
                // it, with control points 46 units higher. Its label sits 36 units above the top
                // of the circle.
                return (pot, ax, ay - nodeR - 36);
            }
            double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
            // This is the unit vector from A to B, used to move the endpoints onto the circle
            // edges and to offset the control point sideways.
            double ux = dx / len, uy = dy / len;
            double s1x = ax + ux * nodeR, s1y = ay + uy * nodeR;
            // The end stops nodeR+7 short of B's centre, which leaves room for the arrowhead
            // marker outside the target circle.
            double s2x = bx - ux * (nodeR + 7), s2y = by - uy * (nodeR + 7); // puščica se konča pred krogom
            double mx = (s1x + s2x) / 2, my = (s1y + s2y) / 2;
            // The control point is pushed 24 units to one side of the direction vector. Example:
            // A(0,0), B(100,0), nodeR 24 give start (24,0), end (69,0), midpoint (46.5,0), control
            // (46.5,24) and label (46.5,14.4). The reverse edge B->A bows to the opposite side, so
            // the two arrows do not overlap.
            double qx = mx - uy * 24, qy = my + ux * 24; // nadzorna točka, odmaknjena pravokotno
            return ($"M {Pct(s1x)},{Pct(s1y)} Q {Pct(qx)},{Pct(qy)} {Pct(s2x)},{Pct(s2y)}",
                    mx - uy * 24 * 0.6, my + ux * 24 * 0.6);
        }

        // Graf avtomata: odseki na krogu (zaporedna številka v krogcu), puščice prehodov
        // z oznakami T_i.
        Microsoft.AspNetCore.Components.MarkupString AutomatonSvg()
        {
            if (_analysis is null) return (Microsoft.AspNetCore.Components.MarkupString)"";
            var sections = _analysis.Sections.OrderBy(s => s.Order).ToList();
            var meas = _analysis.Measurements;

            // prehodi po vrstnem redu meritev, z indeksom in T_i ciljnega segmenta
            var eds = new Dictionary<(Guid F, Guid T), List<string>>();
            // Each transition gets one label line "position:T_i", where position is the 1-based
            // index of the target measurement. A pair that repeats collects several lines under
            // the same key.
            for (int k = 1; k < meas.Count; k++)
            {
                var key = (meas[k - 1].SectionId, meas[k].SectionId);
                if (!eds.TryGetValue(key, out var lst)) { lst = new(); eds[key] = lst; }
                lst.Add($"{k + 1}:{Fdec(SegTi(meas[k].Id))}");
            }

            int n = sections.Count;
            // With one section or none the ring radius is 0, so a single node sits at the centre.
            // Otherwise the radius is max(150, 34·n); for 10 sections that is 340, so W =
            // 2·(340+98) = 876.
            double nodeR = 24, ring = n <= 1 ? 0 : Math.Max(150, n * 34);
            double labMax = nodeR + 74, W = 2 * (ring + labMax), cx = W / 2, cy = W / 2;

            var pos = new Dictionary<Guid, (double X, double Y)>();
            for (int i = 0; i < n; i++)
            {
                // The first section is placed at the top (angle −π/2), and the rest follow
                // clockwise because SVG's y axis points down. Math.Max guards the division even
                // though the loop does not run when n is 0.
                double ang = -Math.PI / 2 + i * 2 * Math.PI / Math.Max(n, 1);
                pos[sections[i].Id] = (cx + ring * Math.Cos(ang), cy + ring * Math.Sin(ang));
            }

            var sb = new System.Text.StringBuilder();
            // The viewBox keeps the layout size W, while only the CSS width is scaled by
            // _autoZoom.
            sb.Append($"<svg id=\"z2autochart\" viewBox=\"0 0 {Pct(W)} {Pct(W)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:{Pct(W * _autoZoom)}px;height:auto;display:block;margin:0 auto\">");
            sb.Append("<defs><marker id=\"z2arr\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"7\" markerHeight=\"7\" orient=\"auto-start-reverse\"><path d=\"M 0 0 L 10 5 L 0 10 z\" fill=\"#8a8a8a\"/></marker></defs>");
            sb.Append($"<text x=\"8\" y=\"16\" font-size=\"11\" font-family=\"sans-serif\" fill=\"#999\">{System.Net.WebUtility.HtmlEncode(Loc.F("z2.seqNoTi", UnitLabel(_gridUnit)))}</text>");
            // prehodi: puščica od A do B + ti (vsi ti prehoda med tema odsekoma)
            foreach (var kv in eds)
            {
                // Transitions whose section is not among the laid-out sections are skipped rather
                // than drawn to a missing position.
                if (!pos.TryGetValue(kv.Key.F, out var A) || !pos.TryGetValue(kv.Key.T, out var B)) continue;
                var (path, kx, ky) = EdgeGeometry(A.X, A.Y, B.X, B.Y, nodeR);
                sb.Append($"<path d=\"{path}\" stroke=\"#8a8a8a\" stroke-width=\"1.6\" fill=\"none\" marker-end=\"url(#z2arr)\"/>");
                var lines = kv.Value;
                double baseY = ky - (lines.Count - 1) * 5.5;
                sb.Append($"<text x=\"{Pct(kx)}\" y=\"{Pct(baseY)}\" fill=\"#555\" font-size=\"9.5\" text-anchor=\"middle\" dominant-baseline=\"central\">");
                for (int i = 0; i < lines.Count; i++)
                    sb.Append($"<tspan x=\"{Pct(kx)}\" dy=\"{(i == 0 ? "0" : "11")}\">{System.Net.WebUtility.HtmlEncode(lines[i])}</tspan>");
                sb.Append("</text>");
            }
            // odseki: krog + zaporedna številka
            foreach (var s in sections)
            {
                var (X, Y) = pos[s.Id];
                sb.Append($"<circle cx=\"{Pct(X)}\" cy=\"{Pct(Y)}\" r=\"{Pct(nodeR)}\" fill=\"{SectionColor(s.Id)}\" stroke=\"#fff\" stroke-width=\"2\"/>");
                sb.Append($"<text x=\"{Pct(X)}\" y=\"{Pct(Y)}\" fill=\"#fff\" font-size=\"15\" font-weight=\"700\" text-anchor=\"middle\" dominant-baseline=\"central\">{s.Order + 1}</text>");
            }
            sb.Append("</svg>");
            return (Microsoft.AspNetCore.Components.MarkupString)sb.ToString();
        }

        // Predolgo besedilo skrajšamo na n znakov z elipso.
        static string Trunc(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;

        // Gantogram: vrstice po odsekih ali po ciklih; os X po času ali po zaporedju.
        Microsoft.AspNetCore.Components.MarkupString GanttSvg()
        {
            if (_analysis is null) return (Microsoft.AspNetCore.Components.MarkupString)"";
            var meas = _analysis.Measurements;
            if (meas.Count == 0) return (Microsoft.AspNetCore.Components.MarkupString)"";

            // The largest FrameSeconds is taken as the time scale, with a tiny floor that keeps
            // the division finite when all values are zero.
            double total = Math.Max(meas.Max(m => m.FrameSeconds), 1e-9);
            int cycles = Math.Max(meas.Count, 1);
            // In "odsek" mode there is one row per section, in section order. Otherwise there is
            // one row per distinct cycle number, sorted, with keys prefixed "c" so they cannot
            // collide with section ids.
            var rows = _ganttY == "odsek"
                ? _analysis.Sections.OrderBy(s => s.Order).Select(s => (key: s.Id.ToString(), text: s.Name)).ToList()
                : meas.Select(m => m.CycleNumber).Distinct().OrderBy(c => c).Select(c => (key: "c" + c, text: Loc["z2.cycle"] + " " + c)).ToList();
            double left = 104, right = 16, top = 22, axisH = 12, rowH = 24, rowGap = 6, plotW = 560;
            // The height grows by 30 units per row (24 for the bar, 6 for the gap), plus the top
            // margin and the axis strip.
            double W = left + plotW + right, H = top + rows.Count * (rowH + rowGap) + axisH;
            var sb = new System.Text.StringBuilder();
            sb.Append($"<svg id=\"z2ganttchart\" viewBox=\"0 0 {Pct(W)} {Pct(H)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(W)}px;height:auto;background:#ffffff\">");
            sb.Append($"<text x=\"{Pct(left)}\" y=\"13\" font-size=\"10\" font-family=\"sans-serif\" fill=\"#888\">{(_ganttX == "cas" ? System.Net.WebUtility.HtmlEncode(Loc.F("z2.axisTimeUnit", UnitLabel(_gridUnit))) : System.Net.WebUtility.HtmlEncode(Loc["z2.axisSeq"]))}</text>");
            double y = top;
            foreach (var row in rows)
            {
                sb.Append($"<text x=\"{Pct(left - 8)}\" y=\"{Pct(y + rowH / 2)}\" font-size=\"11\" font-family=\"sans-serif\" fill=\"#333\" text-anchor=\"end\" dominant-baseline=\"central\">{System.Net.WebUtility.HtmlEncode(Trunc(row.text, PrintCyclesPerPage))}</text>");
                sb.Append($"<rect x=\"{Pct(left)}\" y=\"{Pct(y)}\" width=\"{Pct(plotW)}\" height=\"{Pct(rowH)}\" fill=\"#f4f4f4\" rx=\"3\"/>");
                // For every row, every measurement is scanned, and only those whose section or
                // cycle key matches the row are drawn.
                for (int k = 0; k < meas.Count; k++)
                {
                    var m = meas[k];
                    if (_ganttY == "odsek" ? m.SectionId.ToString() != row.key : ("c" + m.CycleNumber) != row.key) continue;
                    double p0, pw;
                    if (_ganttX == "cas")
                    {
                        // In time mode, a bar starts at the previous measurement's FrameSeconds
                        // and ends at its own, so FrameSeconds acts as a running end time.
                        // Example: previous 10, this 14, total 40 give p0 0.25 and pw 0.1, so x =
                        // 244 and w = 56. The 0.004 floor keeps zero-length segments visible.
                        double start = k > 0 ? meas[k - 1].FrameSeconds : 0;
                        p0 = start / total; pw = Math.Max((m.FrameSeconds - start) / total, 0.004);
                    }
                    else
                    {
                        // In sequence mode, every measurement gets an equal slot of
                        // 1/measurement-count, placed at its index.
                        p0 = (double)k / cycles; pw = (1.0 / cycles);
                    }
                    double x = left + p0 * plotW, w = Math.Max(pw * plotW, 1.5);
                    sb.Append($"<rect x=\"{Pct(x)}\" y=\"{Pct(y + 1)}\" width=\"{Pct(w)}\" height=\"{Pct(rowH - 2)}\" fill=\"{SectionColor(m.SectionId)}\" rx=\"2\"><title>{System.Net.WebUtility.HtmlEncode(SectionName(m.SectionId) + " · " + Loc["z2.cycle"] + " " + m.CycleNumber + " · " + Fdec(SegTi(m.Id)) + " " + UnitLabel(_gridUnit))}</title></rect>");
                }
                y += rowH + rowGap;
            }
            sb.Append("</svg>");
            return (Microsoft.AspNetCore.Components.MarkupString)sb.ToString();
        }

        // Rezultati: po odsekih ali po pojmih; stolpci ali pita. Barve odsekov za odseke,
        // _flowPalette za pojme.
        Microsoft.AspNetCore.Components.MarkupString RezultatiChartSvg()
        {
            if (_analysis is null) return (Microsoft.AspNetCore.Components.MarkupString)"";
            var data = new List<(string Name, double Val, string Text, string Col)>();
            if (_bySection)
            {
                foreach (var r in _sectionResults)
                {
                    // The section metric "avg" uses the average time and "total" uses _tiTotals.
                    // Any other value falls back to the normal time per unit.
                    double val = _secMetric switch { "avg" => r.AvgTimePerUnitSeconds, "total" => _tiTotals.GetValueOrDefault(r.SectionId), _ => r.NormalTimePerUnitSeconds };
                    data.Add((r.Name, val, Fdec(val) + " " + UnitLabel(_gridUnit), SectionColor(r.SectionId)));
                }
            }
            else
            {
                int i = 0;
                foreach (var c in _categoryResults)
                {
                    double val = _catMetric == "pct" ? c.TimeFraction * 100 : c.TotalSeconds;
                    // A category is labelled by its Code, or by its Name when the Code is empty.
                    // Colours cycle through _flowPalette by position, so the palette repeats after
                    // its last entry.
                    data.Add((string.IsNullOrEmpty(c.Code) ? c.Name : c.Code, val, _catMetric == "pct" ? (c.TimeFraction * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : Fdec(c.TotalSeconds) + " " + UnitLabel(_gridUnit), _flowPalette[i++ % _flowPalette.Length]));
                }
            }
            if (data.Count == 0) return (Microsoft.AspNetCore.Components.MarkupString)"";

            /* ---------------- pita: radial slices clockwise from 12 o'clock ---------------- */
            if (_chartType == "pie")
            {
                // The pie total has a tiny floor, so the fractions stay finite when every value is
                // zero. The legend column starts at x = 135+118+28 = 281.
                double pcx = 135, pcy = 140, pr = 118, ptotal = Math.Max(data.Sum(d => d.Val), 1e-9);
                double pW = 480, pH = Math.Max(290, PwSt + data.Count * 22);
                var psb = new System.Text.StringBuilder();
                psb.Append($"<svg id=\"z2rezchart\" viewBox=\"0 0 {Pct(pW)} {Pct(pH)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(pW)}px;height:auto;background:#ffffff\">");
                double a = -Math.PI / 2;
                foreach (var d in data)
                {
                    double frac = d.Val / ptotal, b = a + frac * 2 * Math.PI;
                    // A slice covering nearly all of the total is drawn as a full circle. An arc
                    // whose start and end points coincide would draw nothing.
                    if (frac >= 0.99995)
                        psb.Append($"<circle cx=\"{Pct(pcx)}\" cy=\"{Pct(pcy)}\" r=\"{Pct(pr)}\" fill=\"{d.Col}\"/>");
                    else if (frac > 0)
                    {
                        double x1 = pcx + pr * Math.Cos(a), y1 = pcy + pr * Math.Sin(a), x2 = pcx + pr * Math.Cos(b), y2 = pcy + pr * Math.Sin(b);
                        // The large-arc flag is set for slices over half the pie, and sweep flag 1
                        // draws them clockwise from 12 o'clock.
                        int lg = b - a > Math.PI ? 1 : 0;
                        psb.Append($"<path d=\"M {Pct(pcx)},{Pct(pcy)} L {Pct(x1)},{Pct(y1)} A {Pct(pr)},{Pct(pr)} 0 {lg},1 {Pct(x2)},{Pct(y2)} Z\" fill=\"{d.Col}\" stroke=\"#fff\" stroke-width=\"1\"/>");
                    }
                    // The angle advances even for slices that are not drawn, so later slices keep
                    // their positions.
                    a = b;
                }
                double yy = 26;
                foreach (var d in data)
                {
                    double frac = d.Val / ptotal;
                    psb.Append($"<rect x=\"{Pct(pcx + pr + 28)}\" y=\"{Pct(yy - 9)}\" width=\"12\" height=\"12\" rx=\"2\" fill=\"{d.Col}\"/>");
                    psb.Append($"<text x=\"{Pct(pcx + pr + 46)}\" y=\"{Pct(yy)}\" font-size=\"12\" font-family=\"sans-serif\" fill=\"#333\" dominant-baseline=\"central\">{System.Net.WebUtility.HtmlEncode(Trunc(d.Name, 16))}  {System.Net.WebUtility.HtmlEncode(d.Text)}  ({(frac * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}%)</text>");
                    yy += 22;
                }
                psb.Append("</svg>");
                return (Microsoft.AspNetCore.Components.MarkupString)psb.ToString();
            }

            // Bar lengths are scaled so the largest value spans 380 units. Every bar is at least 1
            // unit wide, so zero values still show.
            double max = Math.Max(data.Max(d => d.Val), 1e-9);
            double rowH = 24, gap2 = 7, left = 140, right = 80, top = 8;
            double W = left + 380 + right, H = top + data.Count * (rowH + gap2) + 4;
            var sb = new System.Text.StringBuilder();
            sb.Append($"<svg id=\"z2rezchart\" viewBox=\"0 0 {Pct(W)} {Pct(H)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(W)}px;height:auto;background:#ffffff\">");
            double y = top;
            foreach (var d in data)
            {
                double w = Math.Max(d.Val / max * 380, 1);
                sb.Append($"<text x=\"{Pct(left - 8)}\" y=\"{Pct(y + rowH / 2)}\" fill=\"#333\" font-size=\"12\" font-family=\"sans-serif\" text-anchor=\"end\" dominant-baseline=\"central\">{System.Net.WebUtility.HtmlEncode(Trunc(d.Name, 20))}</text>");
                sb.Append($"<rect x=\"{Pct(left)}\" y=\"{Pct(y)}\" width=\"{Pct(w)}\" height=\"{Pct(rowH)}\" rx=\"2\" fill=\"{d.Col}\"/>");
                sb.Append($"<text x=\"{Pct(left + w + 6)}\" y=\"{Pct(y + rowH / 2)}\" fill=\"#333\" font-size=\"12\" font-family=\"sans-serif\" dominant-baseline=\"central\">{System.Net.WebUtility.HtmlEncode(d.Text)}</text>");
                y += rowH + gap2;
            }
            sb.Append("</svg>");
            return (Microsoft.AspNetCore.Components.MarkupString)sb.ToString();
        }

        // Raztros odseka: vsak odčitek t_i kot pika po vrstnem redu, črtkana črta je povprečje
        // veljavnih odčitkov v pasu; ostali so sivi.
        Microsoft.AspNetCore.Components.MarkupString DispersionSvg(Guid sectionId)
        {
            var section = _analysis?.Sections.FirstOrDefault(s => s.Id == sectionId);
            if (section is null) return (Microsoft.AspNetCore.Components.MarkupString)"";
            var readings = Z2Statistics.SectionReadingSeries(_analysis!, sectionId);
            if (readings.Count == 0) return (Microsoft.AspNetCore.Components.MarkupString)"";
            // Only readings that are valid and inside the section's band count toward the average
            // and get the section colour.
            var used = readings.Where(r => r.Valid && Z2Statistics.InBand(section, r.WorkingSeconds)).ToList();
            double left = 70, right = 16, top = 12, plotH = 180, bottom = 22, plotW = 480;
            double W = left + plotW + right, H = top + plotH + bottom;
            // The floor keeps the division finite when every reading is zero.
            double max = Math.Max(readings.Max(r => r.WorkingSeconds), 1e-9) * 1.1;
            // Y maps 0 to the baseline at top+plotH (192) and max to the top margin.
            double Y(double v) => top + plotH - v / max * plotH;
            // Each reading is centred in its own slot. With 4 readings each slot is 120 units
            // wide, so the first dot sits at 70+60 = 130.
            double X(int i) => left + (i + 0.5) * plotW / readings.Count;
            var sb = new System.Text.StringBuilder();
            sb.Append($"<svg id=\"z2dispchart\" viewBox=\"0 0 {Pct(W)} {Pct(H)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(W)}px;height:auto;background:#ffffff\">");
            sb.Append($"<line x1=\"{Pct(left)}\" y1=\"{Pct(top + plotH)}\" x2=\"{Pct(left + plotW)}\" y2=\"{Pct(top + plotH)}\" stroke=\"#bbb\"/>");
            sb.Append($"<text x=\"{Pct(left - 6)}\" y=\"{Pct(top + 4)}\" font-size=\"10\" font-family=\"sans-serif\" fill=\"#888\" text-anchor=\"end\">{Fdec(max)} {UnitLabel(_gridUnit)}</text>");
            // The dashed average line and its label appear only when at least one reading
            // qualifies, so Average never sees an empty list.
            if (used.Count > 0)
            {
                double avg = used.Average(r => r.WorkingSeconds);
                sb.Append($"<line x1=\"{Pct(left)}\" y1=\"{Pct(Y(avg))}\" x2=\"{Pct(left + plotW)}\" y2=\"{Pct(Y(avg))}\" stroke=\"#888\" stroke-dasharray=\"4 3\"/>");
                sb.Append($"<text x=\"{Pct(left - 6)}\" y=\"{Pct(Y(avg))}\" font-size=\"10\" font-family=\"sans-serif\" fill=\"#555\" text-anchor=\"end\" dominant-baseline=\"central\">Ø {Fdec(avg)}</text>");
            }
            for (int i = 0; i < readings.Count; i++)
            {
                var r = readings[i];
                // Readings outside the used set are drawn grey.
                string col = used.Contains(r) ? SectionColor(sectionId) : "#bbb";
                sb.Append($"<circle cx=\"{Pct(X(i))}\" cy=\"{Pct(Y(r.WorkingSeconds))}\" r=\"4\" fill=\"{col}\"><title>{System.Net.WebUtility.HtmlEncode(Loc["z2.cycle"])} {r.CycleNumber}: {Fdec(r.WorkingSeconds)}</title></circle>");
                sb.Append($"<text x=\"{Pct(X(i))}\" y=\"{Pct(H - 6)}\" font-size=\"10\" font-family=\"sans-serif\" fill=\"#888\" text-anchor=\"middle\">{r.CycleNumber}</text>");
            }
            sb.Append("</svg>");
            return (Microsoft.AspNetCore.Components.MarkupString)sb.ToString();
        }

        void OnResultRowSelected(object? item)
        {
            // Anything that is not a Z2SectionResult, null included, clears the selection.
            // StateHasChanged then re-renders with the new value.
            _selectedResultItem = item as Z2SectionResult;
            StateHasChanged();
        }

        async Task CopyChart(string id)
        {
            // Without the JS module, the method does nothing and shows no toast.
            if (_jsModule is null) return;
            try
            {
                // The id must match one of the svg ids written by the chart methods above. The
                // export is logged and the success toast shown only after the JS call returns.
                await _jsModule.InvokeAsync<bool>("copyChartById", id, Limits.ExportWatermark);
                ActLog.Log("export", "chart:z2");
                await ShowToast(Loc["z2.imgCopied"]);
            }
            catch { await ShowToast(Loc["z2.imgCopyFail"]); }
        }

        /// <summary>
        /// Every toast message in this component goes through this wrapper.
        /// </summary>
        Task ShowToast(string msg) => Toast.Show(msg);
    }
}
