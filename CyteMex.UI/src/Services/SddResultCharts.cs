/*
 * Builds chart items and standalone SVG markup strings from SDD analysis results. ActivityItems
 * and CategoryItems turn per-activity or per-category results into labelled, coloured items, and
 * ResultsSvg draws those items as a pie or bar chart. TimelineSvg and GanttSvg draw each system's
 * time-sorted events as spans between consecutive timestamps, coloured by a caller-supplied key.
 * GanttKeys collects the keys those spans carry. Coordinates are formatted with the invariant
 * culture, and labels are HTML-encoded before they enter the markup.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Services;

public static class SddResultCharts
{
	/// <summary>
	/// Fill used for spans whose key is empty; such spans are labelled "—".
	/// </summary>
	public const string UnsetColor = "#c3cbd3";
	/// <summary>
	/// Colours are picked by index modulo the length, so the eleventh item reuses the first colour.
	/// </summary>
	public static readonly string[] Palette = ["#e8622c", "#00897b", "#3949ab", "#6a1b9a", "#c62828", "#558b2f", "#00838f", "#ad1457", "#1565c0", "#ef6c00"];

	/// <summary>
	/// Writes up to three decimals with a dot whatever the current culture, because SVG attributes
	/// need the dot: 12.34567 gives "12.346" and 5.0 gives "5".
	/// </summary>
	public static string Pct(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>
	/// The ellipsis counts toward n, so Trunc("ABCDEFGH", 5) gives "ABCD…"; n must be at least 1
	/// whenever s is longer than n.
	/// </summary>
	public static string Trunc(string s, int n) => s.Length > n ? $"{s[..(n - 1)]}…" : s;

	private static string Enc(string s) => WebUtility.HtmlEncode(s);

	/// <summary>
	/// In share mode the value is the percentage of time and the text shows one decimal, such as
	/// "42.5%"; otherwise the value is seconds and the text is DurationHms. Colours follow the
	/// input order.
	/// </summary>
	public static List<SddChartItem> ActivityItems(IEnumerable<SddActivityResult> results, bool share)
	{
		var result = new List<SddChartItem>();
		var c = 0;
		foreach (var r in results)
			result.Add(new(r.Name, share ? r.TimeFraction * 100 : r.TotalSeconds,
				share ? $"{(r.TimeFraction * 100).ToString("0.#", CultureInfo.InvariantCulture)}%" : r.DurationHms, Palette[c++ % Palette.Length]));

		return result;
	}

	public static List<SddChartItem> CategoryItems(IEnumerable<SddCategoryResult> results, bool share)
	{
		var result = new List<SddChartItem>();
		var c = 0;
		foreach (var r in results)
			result.Add(new(string.IsNullOrEmpty(r.Code) ? r.Name : r.Code, share ? r.TimeFraction * 100 : r.TotalSeconds,
				share ? $"{(r.TimeFraction * 100).ToString("0.#", CultureInfo.InvariantCulture)}%" : r.DurationHms, Palette[c++ % Palette.Length]));

		return result;
	}

	public static string ResultsSvg(IReadOnlyList<SddChartItem> items, bool pie, string id = "sddrezchart")
	{
		// With no items the result is an empty string, not an empty SVG.
		if (items.Count == 0) return "";
		if (pie)
		{
			const double cx = 135, cy = 140, r = 118;
			// The 1e-9 floor prevents division by zero when all values are zero; every slice is
			// then skipped, but the legend still lists each item at 0%.
			var total = Math.Max(items.Sum(x => x.Value), 1e-9);
			const double right = 480;
			// The height grows with the legend at 22 per item, with 290 as the minimum: 15 items
			// give 34 + 330 = 364.
			var svgH = Math.Max(290, 34 + items.Count * 22.0);
			var s = new StringBuilder();
			s.Append($"<svg id=\"{id}\" viewBox=\"0 0 {Pct(right)} {Pct(svgH)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(right)}px;height:auto;background:#ffffff\">");
			// Starting at -π/2 puts the first slice at the top; because SVG's y axis points down,
			// increasing angles run clockwise.
			var start = -Math.PI / 2;
			foreach (var it in items)
			{
				var frac = it.Value / total;
				var end = start + frac * 2 * Math.PI;
				// An arc whose start and end points coincide draws nothing, so an item at about
				// 100% is drawn as a full circle instead.
				if (frac >= 0.99995) s.Append($"<circle cx=\"{Pct(cx)}\" cy=\"{Pct(cy)}\" r=\"{Pct(r)}\" fill=\"{it.Color}\"/>");
				else if (frac > 0)
				{
					var x1 = cx + r * Math.Cos(start); var y1 = cy + r * Math.Sin(start);
					var x2 = cx + r * Math.Cos(end); var y2 = cy + r * Math.Sin(end);
					// The large-arc flag marks slices wider than half the circle: a fraction of
					// 0.6 spans 1.2π, which is more than π, so the flag is 1.
					var large = end - start > Math.PI ? 1 : 0;
					s.Append($"<path d=\"M {Pct(cx)},{Pct(cy)} L {Pct(x1)},{Pct(y1)} A {Pct(r)},{Pct(r)} 0 {large},1 {Pct(x2)},{Pct(y2)} Z\" fill=\"{it.Color}\" stroke=\"#fff\" stroke-width=\"1\"/>");
				}
				start = end;
			}
			var ly = 26.0;
			foreach (var it in items)
			{
				var frac = it.Value / total;
				// The legend column starts just right of the pie at x = 135 + 118 + 28 = 281.
				s.Append($"<rect x=\"{Pct(cx + r + 28)}\" y=\"{Pct(ly - 9)}\" width=\"12\" height=\"12\" rx=\"2\" fill=\"{it.Color}\"/>");
				s.Append($"<text x=\"{Pct(cx + r + 46)}\" y=\"{Pct(ly)}\" font-size=\"12\" font-family=\"sans-serif\" fill=\"#333\" dominant-baseline=\"central\">{Enc(Trunc(it.Label, 16))}  {Enc(it.ValueText)}  ({(frac * 100).ToString("0", CultureInfo.InvariantCulture)}%)</text>");
				ly += 22;
			}
			s.Append("</svg>");
			return s.ToString();
		}

		// Bars scale to the largest value, which gets the full 380 units; the floor guards the
		// all-zero case.
		var max = Math.Max(items.Max(x => x.Value), 1e-9);
		const double rowH = 24, gap = 7, labelW = 140, labelPad = 80, barMaxW = 380;
		const double rightW = labelW + barMaxW + labelPad;
		var height = 8 + items.Count * (rowH + gap) + 4;
		var sb = new StringBuilder();
		sb.Append($"<svg id=\"{id}\" viewBox=\"0 0 {Pct(rightW)} {Pct(height)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(rightW)}px;height:auto;background:#ffffff\">");
		var vy = 8.0;
		foreach (var it in items)
		{
			// A value of 30 against a maximum of 120 gives a width of 95; the 1-unit minimum keeps
			// zero values visible.
			var w = Math.Max(it.Value / max * barMaxW, 1.0);
			sb.Append($"<text x=\"{Pct(labelW - 8)}\" y=\"{Pct(vy + rowH / 2)}\" fill=\"#333\" font-size=\"12\" font-family=\"sans-serif\" text-anchor=\"end\" dominant-baseline=\"central\">{Enc(Trunc(it.Label, 20))}</text>");
			sb.Append($"<rect x=\"{Pct(labelW)}\" y=\"{Pct(vy)}\" width=\"{Pct(w)}\" height=\"{Pct(rowH)}\" rx=\"2\" fill=\"{it.Color}\"/>");
			sb.Append($"<text x=\"{Pct(labelW + w + 6)}\" y=\"{Pct(vy + rowH / 2)}\" fill=\"#333\" font-size=\"12\" font-family=\"sans-serif\" dominant-baseline=\"central\">{Enc(it.ValueText)}</text>");
			vy += rowH + gap;
		}
		sb.Append("</svg>");
		return sb.ToString();
	}

	/// <summary>
	/// Draws one row per system that has at least two events; each later event becomes a span from
	/// the previous timestamp to its own, and a span is faded when its event is not Connected. All
	/// rows share one time axis.
	/// </summary>
	public static string TimelineSvg(SddAnalysis analysis, Func<SddEvent, string> keyOf, string id = "sddtimeline")
	{
		var lines = analysis.Systems.Select(s => (Name: s.Name, Events: s.Events.OrderBy(e => e.TimestampUtc).ToList()))
			.Where(l => l.Events.Count >= 2).ToList();
		if (lines.Count == 0) return "";
		var t0 = lines.Min(l => l.Events.First().TimestampUtc);
		var t1 = lines.Max(l => l.Events.Last().TimestampUtc);
		// The one-second floor keeps identical first and last timestamps from dividing by zero.
		var span = Math.Max((t1 - t0).TotalSeconds, 1);
		const double padL = 150, chartW = 940, right = 20, rowH = 30, rowGap = 12, padTop = 26;
		var svgWidth = padL + chartW + right;
		var svgHeight = padTop + lines.Count * (rowH + rowGap);
		var colors = new Dictionary<string, string>();
		// Keys get colours in first-seen order across all rows; the same dictionary later feeds
		// the legend, so empty keys never appear there.
		string ColorFor(string key)
		{
			if (!colors.TryGetValue(key, out var c)) { c = Palette[colors.Count % Palette.Length]; colors[key] = c; }
			return c;
		}
		// Maps t0 to x = 150 and t1 to x = 1090.
		double X(DateTime t) => padL + (t - t0).TotalSeconds / span * chartW;

		var axis = new StringBuilder();
		// Draws seven gridlines at sixths of the span, each labelled with its local hour and
		// minute.
		for (var i = 0; i <= 6; i++)
		{
			var t = t0.AddSeconds(span * i / 6d);
			var x = X(t);
			axis.Append($"<line x1=\"{Pct(x)}\" y1=\"{Pct(padTop - 4)}\" x2=\"{Pct(x)}\" y2=\"{Pct(svgHeight)}\" stroke=\"#e3e7ec\" stroke-width=\"1\"/>");
			axis.Append($"<text x=\"{Pct(x)}\" y=\"{Pct(padTop - 10)}\" font-size=\"11\" font-family=\"sans-serif\" fill=\"#5b6875\" text-anchor=\"middle\">{t.ToLocalTime():HH:mm}</text>");
		}

		var body = new StringBuilder();
		var y = padTop;
		foreach (var (name, events) in lines)
		{
			body.Append($"<text x=\"{Pct(padL - 10)}\" y=\"{Pct(y + rowH / 2)}\" font-size=\"12\" font-family=\"sans-serif\" fill=\"#333\" text-anchor=\"end\" dominant-baseline=\"central\">{Enc(Trunc(name, 20))}</text>");
			for (var i = 1; i < events.Count; i++)
			{
				var e = events[i];
				var x1 = X(events[i - 1].TimestampUtc);
				var x2 = X(e.TimestampUtc);
				// Spans narrower than half a unit are widened so they stay visible.
				if (x2 - x1 < 0.5) x2 = x1 + 0.5;
				var key = keyOf(e);
				var fill = key.Length == 0 ? UnsetColor : ColorFor(key);
				var opacity = e.Connected ? "1" : "0.35";
				var label = key.Length == 0 ? "—" : key;
				var title = $"{label} · {events[i - 1].TimestampUtc.ToLocalTime():HH:mm:ss}–{e.TimestampUtc.ToLocalTime():HH:mm:ss}";
				body.Append($"<rect x=\"{Pct(x1)}\" y=\"{Pct(y)}\" width=\"{Pct(x2 - x1)}\" height=\"{Pct(rowH)}\" fill=\"{fill}\" fill-opacity=\"{opacity}\" stroke=\"#ffffff\" stroke-width=\"0.5\"><title>{Enc(title)}</title></rect>");
			}
			y += rowH + rowGap;
		}

		// The legend lists at most 15 coloured keys, five per row and 190 units apart.
		var used = colors.Take(15).ToList();
		var legendTop = svgHeight + 18;
		var legend = new StringBuilder();
		for (var i = 0; i < used.Count; i++)
		{
			var x = padL + (i % 5) * 190;
			var ly = legendTop + (i / 5) * 22;
			legend.Append($"<rect x=\"{Pct(x)}\" y=\"{Pct(ly - 9)}\" width=\"12\" height=\"12\" rx=\"2\" fill=\"{used[i].Value}\"/>");
			legend.Append($"<text x=\"{Pct(x + 18)}\" y=\"{Pct(ly)}\" font-size=\"12\" font-family=\"sans-serif\" fill=\"#333\" dominant-baseline=\"central\">{Enc(Trunc(used[i].Key, 24))}</text>");
		}
		// Legend rows round up, so seven keys give (7 + 4) / 5 = 2 rows; with no keys one row is
		// still reserved.
		var totalH = legendTop + Math.Max(1, (used.Count + 4) / 5) * 22 + 6;

		var s = new StringBuilder();
		s.Append($"<svg id=\"{id}\" viewBox=\"0 0 {Pct(svgWidth)} {Pct(totalH)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;max-width:{Pct(svgWidth)}px;height:auto;background:#ffffff\">");
		// The axis is written first so the gridlines sit behind the spans.
		s.Append(axis).Append(body).Append(legend).Append("</svg>");
		return s.ToString();
	}

	/// <summary>
	/// Returns the distinct keys of every event except each system's earliest, which are exactly
	/// the spans the charts draw. Keys are ordered first by system, then by time, and include the
	/// empty key if keyOf returns it.
	/// </summary>
	public static List<string> GanttKeys(SddAnalysis analysis, Func<SddEvent, string> keyOf)
	{
		var result = new List<string>();
		foreach (var s in analysis.Systems.Where(s => s.Events.Count >= 2))
			foreach (var e in s.Events.OrderBy(e => e.TimestampUtc).Skip(1))
			{
				var k = keyOf(e);
				if (!result.Contains(k)) result.Add(k);
			}

		return result;
	}

	/// <summary>
	/// Draws one panel per system side by side, each with one row per key, and maps the shared
	/// t0–t1 range across each panel's own width.
	/// </summary>
	public static string GanttSvg(SddAnalysis analysis, Func<SddEvent, string> keyOf, string id = "sddgantt",
		IReadOnlyList<string> keyOrder = null)
	{
		var lines = analysis.Systems.Select(s => (Name: s.Name, Events: s.Events.OrderBy(e => e.TimestampUtc).ToList()))
			.Where(l => l.Events.Count >= 2).ToList();
		if (lines.Count == 0) return "";
		var t0 = lines.Min(l => l.Events.First().TimestampUtc);
		var t1 = lines.Max(l => l.Events.Last().TimestampUtc);
		var span = Math.Max((t1 - t0).TotalSeconds, 1);

		var observed = GanttKeys(analysis, keyOf);
		// keyOrder comes first, followed by observed keys it lacks; rows keep only observed keys,
		// but colours use the position in order. For keyOrder [A,B,C] and observed [C,D], C gets
		// Palette[2] and D gets Palette[3].
		var order = keyOrder == null ? observed
			: keyOrder.Concat(observed.Where(k => !keyOrder.Contains(k))).ToList();
		var keys = order.Where(observed.Contains).ToList();
		var index = keys.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);

		const double padL = 150;
		// The 940 units are shared among panels with a 220 minimum: four systems get 235 each and
		// five or more get 220. The SVG width is then fixed in pixels.
		var panelW = Math.Max(220, 940.0 / lines.Count);
		const double gap = 22, padTop = 40, rowH = 22, rowGap = 6, axisH = 22;
		var svgW = padL + lines.Count * (panelW + gap);
		var rowsBottom = padTop + keys.Count * (rowH + rowGap);
		var svgH = rowsBottom + axisH;
		var s = new StringBuilder();
		s.Append($"<svg id=\"{id}\" viewBox=\"0 0 {Pct(svgW)} {Pct(svgH)}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:{Pct(svgW)}px;max-width:none;height:auto;background:#ffffff\">");

		for (var k = 0; k < keys.Count; k++)
		{
			var y = padTop + k * (rowH + rowGap);
			var color = keys[k].Length == 0 ? UnsetColor : Palette[order.IndexOf(keys[k]) % Palette.Length];
			s.Append($"<rect x=\"4\" y=\"{Pct(y + rowH / 2 - 6)}\" width=\"12\" height=\"12\" rx=\"2\" fill=\"{color}\"/>");
			s.Append($"<text x=\"22\" y=\"{Pct(y + rowH / 2)}\" font-size=\"12\" font-family=\"sans-serif\" fill=\"#333\" dominant-baseline=\"central\">{Enc(keys[k].Length == 0 ? "—" : Trunc(keys[k], 18))}</text>");
		}

		for (var pi = 0; pi < lines.Count; pi++)
		{
			var (name, events) = lines[pi];
			var px = padL + pi * (panelW + gap);
			s.Append($"<text x=\"{Pct(px + panelW / 2)}\" y=\"16\" font-size=\"13\" font-weight=\"bold\" font-family=\"sans-serif\" fill=\"#061626\" text-anchor=\"middle\">{Enc(Trunc(name, 24))}</text>");
			s.Append($"<rect x=\"{Pct(px)}\" y=\"{Pct(padTop - rowGap)}\" width=\"{Pct(panelW)}\" height=\"{Pct(rowsBottom - padTop + 8)}\" fill=\"none\" stroke=\"#e3e7ec\" stroke-width=\"1\"/>");
			for (var k = 0; k < keys.Count; k++)
			{
				var y = padTop + k * (rowH + rowGap);
				s.Append($"<line x1=\"{Pct(px)}\" y1=\"{Pct(y + rowH)}\" x2=\"{Pct(px + panelW)}\" y2=\"{Pct(y + rowH)}\" stroke=\"#f0f3f6\" stroke-width=\"1\"/>");
			}
			double X(DateTime t) => px + (t - t0).TotalSeconds / span * panelW;
			for (var i = 1; i < events.Count; i++)
			{
				var e = events[i];
				var key = keyOf(e);
				// Keys without a row are not drawn.
				if (!index.TryGetValue(key, out var ki)) continue;
				var x1 = X(events[i - 1].TimestampUtc);
				var x2 = X(e.TimestampUtc);
				if (x2 - x1 < 0.5) x2 = x1 + 0.5;
				var y = padTop + ki * (rowH + rowGap);
				var opacity = e.Connected ? "1" : "0.35";
				var fill = key.Length == 0 ? UnsetColor : Palette[order.IndexOf(key) % Palette.Length];
				var title = $"{(key.Length == 0 ? "—" : key)} · {name} · {events[i - 1].TimestampUtc.ToLocalTime():HH:mm:ss}–{e.TimestampUtc.ToLocalTime():HH:mm:ss}";
				s.Append($"<rect x=\"{Pct(x1)}\" y=\"{Pct(y)}\" width=\"{Pct(x2 - x1)}\" height=\"{Pct(rowH)}\" rx=\"2\" fill=\"{fill}\" fill-opacity=\"{opacity}\"><title>{Enc(title)}</title></rect>");
			}
			// Each panel labels only the start and end of the overall range.
			s.Append($"<text x=\"{Pct(px)}\" y=\"{Pct(svgH - 8)}\" font-size=\"11\" font-family=\"sans-serif\" fill=\"#5b6875\">{t0.ToLocalTime():HH:mm}</text>");
			s.Append($"<text x=\"{Pct(px + panelW)}\" y=\"{Pct(svgH - 8)}\" font-size=\"11\" font-family=\"sans-serif\" fill=\"#5b6875\" text-anchor=\"end\">{t1.ToLocalTime():HH:mm}</text>");
		}
		s.Append("</svg>");
		return s.ToString();
	}
}
