/*
 * Renders the seven tab pages of the Z2 analysis view: recording, flow, interruptions, results,
 * sections, settings and media gallery. Each page reads component fields such as _segments,
 * _analysis, the result lists and string-valued view switches. It turns them into DevExpress
 * grids, chip rows and SVG content returned by helper methods. Handlers are built with
 * EventCallback.Factory.Create(this, ...), so after each one Blazor re-renders the component and
 * this code runs again on the changed fields. That is why chips that only assign a field still
 * update the page. Section edits go into the grid's edit model and _editParams, while row actions
 * pass ids to handler methods.
 */
using DevExpress.Blazor;
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core;
using Soltelix.Core.Categories;
using Soltelix.Core.Media;
using Microsoft.JSInterop;
using Soltelix.Core.Stats;
using Soltelix.Core.Users;
using Soltelix.Core.Z2;
using CyteMex.Application.Services;
using CyteMex.Application.Services.Media;
using CyteMex.Application.Services.Z2;
using CyteMex.UI.Components.Z2;
using Soltelix.Core.I18n;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Writes seven DxTabPage components one after another into the builder it is given, so the
    /// pages land wherever the caller invokes this fragment. Each page's ChildContent is a lambda
    /// that runs when that page's content is rendered, so it reads fields at that moment rather
    /// than when RenderTabsUi was entered. The first argument of every builder call is the sequence
    /// number the Blazor diff uses to match call sites between renders. Each Open call must be
    /// paired with exactly one matching Close call, or the render tree nesting goes wrong for
    /// everything that follows.
    /// </summary>
    private void RenderTabsUi(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
    {
        // The recording page takes its whole body from the RenderRecordingTab method, handed over
        // as a RenderFragment method group, so its content is built only when the tab page renders
        // its child content.
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(64);
        __builder2.AddComponentParameter(65, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabRecording"]));
        __builder2.AddAttribute(66, "ChildContent", new Microsoft.AspNetCore.Components.RenderFragment(RenderRecordingTab));
        __builder2.CloseComponent();
        // Markup made only of line breaks and spaces; it adds whitespace text between the tab
        // pages and carries no data or behaviour.
        __builder2.AddMarkupContent(410, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(411);
        __builder2.AddComponentParameter(412, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabFlow"]));
        // Flow page: a view switch between "timeline" and "flow", a chart area whose content
        // follows that switch, then a grid of all segment rows with a media button on each row.
        __builder2.AddAttribute(413, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            // With no segments the page shows only the localized hint. The return leaves this
            // fragment lambda, so neither the switch, the charts nor the grid is emitted, while
            // the tab page around it is still closed by the outer builder's CloseComponent after
            // the lambda.
            if (_segments.Count == 0)
            {
                __builder3.OpenElement(414, "p");
                __builder3.AddAttribute(415, "class", "mma-empty-hint");
                __builder3.AddContent(416, Loc["z2.noSegments"]);
                __builder3.CloseElement();
                return;
            }
            // The outer chip row holds the two view buttons and, in "flow" view only, the zoom and
            // copy controls; its div is closed only after those optional controls, so they sit
            // inside the same labelled group.
            __builder3.OpenElement(417, "div");
            __builder3.AddAttribute(418, "class", "mma-chip-row z2-flow-switch");
            __builder3.AddAttribute(419, "role", "group");
            __builder3.AddAttribute(420, "aria-label", Loc["z2.view"]);
            __builder3.AddAttribute(421, "style", "margin-bottom:0.75rem");
            __builder3.OpenElement(422, "button");
            // A chip gets the "active" class when _flowView equals its value. Any other string
            // leaves both chips plain, and then the chart area below renders neither chart because
            // neither branch matches.
            __builder3.AddAttribute(423, "class", "mma-chip " + (_flowView == "timeline" ? "active" : ""));
            // The handler only assigns the field. Because the callback is bound to this component,
            // Blazor re-renders afterwards, and the switch, the controls and the chart area are
            // rebuilt from the new _flowView on the same click.
            __builder3.AddAttribute(424, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _flowView = "timeline"; }));
            __builder3.AddContent(425, Loc["z2.timeline"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(430, "\r\n                ");
            __builder3.OpenElement(431, "button");
            __builder3.AddAttribute(432, "class", "mma-chip " + (_flowView == "flow" ? "active" : ""));
            __builder3.AddAttribute(433, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _flowView = "flow"; }));
            __builder3.AddContent(434, Loc["z2.sequence"]);
            __builder3.CloseElement();
            // Zoom and copy controls exist only for the "flow" view. Switching to "timeline"
            // removes them from the page, and _autoZoom keeps its last value for the next time the
            // flow view is shown.
            if (_flowView == "flow")
            {
                __builder3.OpenElement(439, "div");
                __builder3.AddAttribute(440, "class", "z2-auto-controls");
                __builder3.OpenElement(441, "button");
                __builder3.AddAttribute(442, "class", "mma-btn");
                __builder3.AddAttribute(443, "title", Loc["z2.zoomOut"]);
                // Zoom out divides by 1.25 and never goes below 0.5. From 1.0 the steps are 0.8,
                // 0.64 and 0.512; the next step would give 0.4096, which Math.Max raises to 0.5,
                // and further clicks stay at 0.5.
                __builder3.AddAttribute(444, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _autoZoom = Math.Max(_autoZoom / 1.25, 0.5)));
                __builder3.AddContent(445, "−");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(446, "\r\n                        ");
                __builder3.OpenElement(447, "button");
                __builder3.AddAttribute(448, "class", "mma-btn");
                __builder3.AddAttribute(449, "title", Loc["z2.reset"]);
                // Sets _autoZoom back to exactly 1.0 however many steps were taken, which also
                // returns it to the series of 1.25 powers that the other two buttons move along
                // after a clamp has pushed it off that series.
                __builder3.AddAttribute(450, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _autoZoom = 1.0));
                __builder3.AddContent(451, "100%");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(452, "\r\n                        ");
                __builder3.OpenElement(453, "button");
                __builder3.AddAttribute(454, "class", "mma-btn");
                __builder3.AddAttribute(455, "title", Loc["z2.zoomIn"]);
                // Zoom in multiplies by 1.25 and is capped at 4.0. From 1.0: 1.25, 1.5625, 1.953,
                // 2.441, 3.052, 3.815, then the product 4.768 is clamped to 4.0. After that clamp
                // one zoom out gives 3.2, not 3.815.
                __builder3.AddAttribute(456, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _autoZoom = Math.Min(_autoZoom * 1.25, 4.0)));
                __builder3.AddContent(457, "+");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(458, "\r\n                        ");
                __builder3.OpenElement(459, "button");
                __builder3.AddAttribute(460, "class", "mma-btn");
                // The flow chart's copy button passes the key "z2autochart" to CopyChart; the
                // Gantt, results and dispersion copy buttons pass "z2ganttchart", "z2rezchart" and
                // "z2dispchart", one key per chart.
                __builder3.AddAttribute(461, "onclick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyChart("z2autochart")));
                __builder3.AddContent(462, Loc["z2.copyImg"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            // Chart area shared by both views; exactly one of the two branches below fills it, or
            // neither of them when _flowView holds some other string.
            __builder3.OpenElement(463, "div");
            __builder3.AddAttribute(464, "class", "z2-flow-graph");
            // Timeline branch: the axis picker, the Gantt chart from GanttSvg() and a colour
            // legend of the sections.
            if (_flowView == "timeline")
            {
                // Gantt: diskretni izbira osi — levo vrsta on-click cikel|odsek, dno čas|zaporedje.
                __builder3.OpenElement(465, "div");
                // Axis picker for the timeline. The Y chips set _ganttY to "cikel" or "odsek" and
                // the X chips set _ganttX to "cas" or "seq". Each handler only assigns its field;
                // the re-render that follows evaluates GanttSvg() again, so the chart is rebuilt
                // on the same click.
                __builder3.AddAttribute(466, "class", "mma-chip-row z2-gantt-axes");
                __builder3.AddAttribute(467, "role", "group");
                __builder3.AddAttribute(468, "aria-label", Loc["z2.axes"]);
                // The "Y:" and later "X:" captions are fixed markup inserted as written; unlike
                // the chip labels they do not go through Loc, so they read the same in every
                // language.
                __builder3.AddMarkupContent(469, "<span class=\"z2-axis-cap\">Y:</span>\r\n                        ");
                __builder3.OpenElement(470, "button");
                __builder3.AddAttribute(471, "class", "mma-chip " + (_ganttY == "cikel" ? "active" : ""));
                __builder3.AddAttribute(472, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _ganttY = "cikel"));
                __builder3.AddContent(473, Loc["z2.cycle"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(474, "\r\n                        ");
                __builder3.OpenElement(475, "button");
                __builder3.AddAttribute(476, "class", "mma-chip " + (_ganttY == "odsek" ? "active" : ""));
                __builder3.AddAttribute(477, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _ganttY = "odsek"));
                __builder3.AddContent(478, Loc["z2.section"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(479, "\r\n                        ");
                __builder3.AddMarkupContent(480, "<span class=\"z2-axis-cap\">X:</span>\r\n                        ");
                __builder3.OpenElement(481, "button");
                // The X and Y selections are independent fields, so changing one axis keeps the
                // other as it was; an unmatched value in either field leaves that pair of chips
                // without an active one.
                __builder3.AddAttribute(482, "class", "mma-chip " + (_ganttX == "cas" ? "active" : ""));
                __builder3.AddAttribute(483, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _ganttX = "cas"));
                __builder3.AddContent(484, Loc["z2.time"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(485, "\r\n                        ");
                __builder3.OpenElement(486, "button");
                __builder3.AddAttribute(487, "class", "mma-chip " + (_ganttX == "seq" ? "active" : ""));
                __builder3.AddAttribute(488, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _ganttX = "seq"));
                __builder3.AddContent(489, Loc["z2.sequence"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(490, "\r\n                        ");
                __builder3.OpenElement(491, "button");
                __builder3.AddAttribute(492, "class", "mma-btn z2-copy-btn");
                __builder3.AddAttribute(493, "onclick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyChart("z2ganttchart")));
                __builder3.AddContent(494, Loc["z2.copyImg"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                // GanttSvg() takes no arguments, so whatever it draws comes from component state
                // at the time this branch renders; its result is added as content between the axis
                // picker and the legend.
                __builder3.AddContent(496, GanttSvg());
                __builder3.OpenElement(498, "div");
                __builder3.AddAttribute(499, "class", "z2-legend");
                // The legend lists every section of the analysis sorted by Order, each with a
                // swatch coloured by SectionColor(s.Id). The flow legend below uses the same call,
                // so both views colour a section alike. LINQ OrderBy is stable, so sections
                // sharing an Order value keep their list order.
                foreach (var s in _analysis.Sections.OrderBy(x => x.Order))
                {
                    __builder3.OpenElement(500, "span");
                    __builder3.AddAttribute(501, "class", "z2-legend-item");
                    __builder3.OpenElement(502, "span");
                    __builder3.AddAttribute(503, "class", "z2-legend-sw");
                    // The swatch colour is written straight into an inline background style, so
                    // SectionColor must return a string that CSS accepts as a colour for the
                    // swatch to show.
                    __builder3.AddAttribute(504, "style", "background:" + SectionColor(s.Id));
                    __builder3.CloseElement();
                    __builder3.AddContent(505, s.Name);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
            }
            else if (_flowView == "flow")
            {
                // Flow branch: AutomatonSvg() supplies the diagram inside the z2-auto-wrap div,
                // and a numbered legend follows it.
                __builder3.OpenElement(506, "div");
                __builder3.AddAttribute(507, "class", "z2-auto-wrap");
                // AutomatonSvg() also takes no arguments; like GanttSvg it is evaluated each time
                // this branch renders, including after every zoom click, since those clicks
                // re-render the component.
                __builder3.AddContent(508, AutomatonSvg());
                __builder3.CloseElement();
                __builder3.AddMarkupContent(509, "\r\n                    ");
                __builder3.OpenElement(510, "div");
                __builder3.AddAttribute(511, "class", "z2-legend");
                // This legend adds each section's position number to the swatch and name, so the
                // numbers can be matched to the numbered nodes the flow view shows.
                foreach (var s in _analysis.Sections.OrderBy(x => x.Order))
                {
                    __builder3.OpenElement(512, "span");
                    __builder3.AddAttribute(513, "class", "z2-legend-item");
                    __builder3.OpenElement(514, "span");
                    __builder3.AddAttribute(515, "class", "z2-legend-sw");
                    __builder3.AddAttribute(516, "style", "background:" + SectionColor(s.Id));
                    __builder3.CloseElement();
                    __builder3.OpenElement(517, "strong");
                    // Order is zero-based, so the legend shows it plus one: a section with Order 0
                    // is labelled 1 and Order 4 is labelled 5. The number is written as an int,
                    // not through Loc.
                    __builder3.AddContent(518, s.Order + 1);
                    __builder3.CloseElement();
                    // A non-breaking space between the number and the name keeps them on one line
                    // when the legend wraps.
                    __builder3.AddContent(519, "\u00A0");
                    __builder3.AddContent(520, s.Name);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            // The segments grid renders below whichever view is active. ShowAllRows keeps every
            // segment visible instead of paging, and the grid calls OnSegmentRow through
            // CustomizeElement while building its elements.
            __builder3.OpenComponent<DevExpress.Blazor.DxGrid>(521);
            // _segments is handed over as the data object itself, the same collection whose Count
            // decided the empty hint above.
            __builder3.AddComponentParameter(522, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(_segments));
            __builder3.AddComponentParameter(523, "ShowAllRows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(524, "CustomizeElement", (object)new System.Action<GridCustomizeElementEventArgs>(OnSegmentRow));
            __builder3.AddAttribute(525, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
            {
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(526);
                // FieldName strings are matched against property names on the row objects in
                // _segments. Renaming a property of the segment row type therefore also requires
                // changing these strings; a mismatch is not caught at build time.
                __builder4.AddComponentParameter(527, "FieldName", (object)"Ord");
                __builder4.AddComponentParameter(528, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colOrd"]));
                __builder4.AddComponentParameter(529, "Width", (object)"80");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(530, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(531);
                __builder4.AddComponentParameter(532, "FieldName", (object)"Section");
                __builder4.AddComponentParameter(533, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.section"]));
                // PwName is a shared int minimum width, used here and by the name-like columns of
                // the interruption, results and category grids.
                __builder4.AddComponentParameter(534, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(PwName));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(535, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(536);
                __builder4.AddComponentParameter(537, "FieldName", (object)"Cycle");
                __builder4.AddComponentParameter(538, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.cycle"]));
                __builder4.AddComponentParameter(539, "Width", (object)"80");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(540, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(541);
                __builder4.AddComponentParameter(542, "FieldName", (object)"FHm");
                __builder4.AddComponentParameter(543, "Caption", (object)"F (HM)");
                __builder4.AddComponentParameter(544, "Width", (object)"90");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(545, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(546);
                __builder4.AddComponentParameter(547, "FieldName", (object)"TiHm");
                __builder4.AddComponentParameter(548, "Caption", (object)"ti (HM)");
                __builder4.AddComponentParameter(549, "Width", (object)"90");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(550, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(551);
                __builder4.AddComponentParameter(552, "FieldName", (object)"L");
                __builder4.AddComponentParameter(553, "Caption", (object)"L");
                __builder4.AddComponentParameter(554, "Width", (object)"70");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(555, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(556);
                __builder4.AddComponentParameter(557, "FieldName", (object)"M");
                __builder4.AddComponentParameter(558, "Caption", (object)"M");
                __builder4.AddComponentParameter(559, "Width", (object)"70");
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(560, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(561);
                // Column with no field and an empty caption, with sorting turned off: it exists
                // only to hold the media button template below, so there is no value for it to
                // sort by.
                __builder4.AddComponentParameter(562, "Caption", (object)"");
                __builder4.AddComponentParameter(563, "Width", (object)"48");
                __builder4.AddComponentParameter(564, "AllowSort", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<bool>>(false));
                __builder4.AddAttribute(565, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    // The cast assumes every item in _segments is a Z2SegmentRow; an item of any
                    // other type would throw InvalidCastException while the grid renders this
                    // cell.
                    var seg = (Z2SegmentRow)context.DataItem;
                    // Each row gets a small MediaButton for this analysis (Id) with the Z2 method,
                    // anchored with kind Segment and the row's own seg.Id, which ties the button
                    // to that one segment rather than to the analysis as a whole.
                    __builder5.OpenComponent<MediaButton>(566);
                    __builder5.AddComponentParameter(567, "Method", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MediaMethod>(MediaMethod.Z2));
                    __builder5.AddComponentParameter(568, "AnalysisId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Id));
                    __builder5.AddComponentParameter(569, "Small", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder5.AddComponentParameter(570, "AnchorKind", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MediaAnchorKind>(MediaAnchorKind.Segment));
                    __builder5.AddComponentParameter(571, "AnchorId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid?>(seg.Id));
                    __builder5.CloseComponent();
                }
                    ));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(572, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(573);
        __builder2.AddComponentParameter(574, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabInterruptions"]));
        __builder2.AddAttribute(575, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            // Interruptions page. An empty list shows only the hint and returns from the fragment;
            // otherwise a grid of _analysis.Interruptions with formatted times, a counted checkbox
            // and a delete button per row.
            if (_analysis.Interruptions.Count == 0)
            {
                __builder3.OpenElement(576, "p");
                __builder3.AddAttribute(577, "class", "mma-empty-hint");
                __builder3.AddContent(578, Loc["z2.noInterruptions"]);
                __builder3.CloseElement();
                return;
            }
            // The grid is bound directly to _analysis.Interruptions. The first three columns have
            // no FieldName and show their values only through templates that cast each item to
            // Z2Interruption.
            __builder3.OpenComponent<DevExpress.Blazor.DxGrid>(579);
            __builder3.AddComponentParameter(580, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(_analysis.Interruptions));
            __builder3.AddComponentParameter(581, "ShowAllRows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddAttribute(582, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
            {
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(583);
                __builder4.AddComponentParameter(584, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colStartHm"]));
                __builder4.AddComponentParameter(585, "Width", (object)"120");
                // Start, end and duration are kept in seconds and shown through Z2Time.Format with
                // the Hm unit. They do not follow _gridUnit, so the results unit chips leave this
                // tab unchanged.
                __builder4.AddAttribute(586, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    var iv = (Z2Interruption)context.DataItem;
                    __builder5.OpenElement(587, "span");
                    __builder5.AddAttribute(588, "class", "num-mono");
                    __builder5.AddContent(589, Z2Time.Format(iv.StartSeconds, Z2TimeUnit.Hm));
                    __builder5.CloseElement();
                }
                    ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(590, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(591);
                __builder4.AddComponentParameter(592, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colEndHm"]));
                __builder4.AddComponentParameter(593, "Width", (object)"110");
                __builder4.AddAttribute(594, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    var iv = (Z2Interruption)context.DataItem;
                    __builder5.OpenElement(595, "span");
                    __builder5.AddAttribute(596, "class", "num-mono");
                    __builder5.AddContent(597, Z2Time.Format(iv.StopSeconds, Z2TimeUnit.Hm));
                    __builder5.CloseElement();
                }
                    ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(598, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(599);
                __builder4.AddComponentParameter(600, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colDuration"]));
                __builder4.AddComponentParameter(601, "Width", (object)"100");
                __builder4.AddAttribute(602, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    var iv = (Z2Interruption)context.DataItem;
                    __builder5.OpenElement(603, "span");
                    __builder5.AddAttribute(604, "class", "num-mono");
                    __builder5.AddContent(605, Z2Time.Format(iv.DurationSeconds, Z2TimeUnit.Hm));
                    __builder5.CloseElement();
                }
                    ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(606, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(607);
                __builder4.AddComponentParameter(608, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colDesc"]));
                // Description is the one bound text column here, with the same shared PwName
                // minimum width as the other name-like columns.
                __builder4.AddComponentParameter(609, "FieldName", (object)"Description");
                __builder4.AddComponentParameter(610, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(PwName));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(611, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(612);
                __builder4.AddComponentParameter(613, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colCounted"]));
                __builder4.AddComponentParameter(614, "FieldName", (object)"Counted");
                __builder4.AddComponentParameter(615, "Width", (object)"70");
                __builder4.AddAttribute(616, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    var iv = (Z2Interruption)context.DataItem;
                    // Each row's template captures its own iv, so the checkbox and the delete
                    // button of a row always refer to that row's interruption.
                    __builder5.OpenComponent<DevExpress.Blazor.DxCheckBox<bool>>(617);
                    __builder5.AddComponentParameter(618, "Checked", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(iv.Counted));
                    // One-way binding: Checked shows iv.Counted and a change calls
                    // ToggleInterruptionCounted with the row's Id and the new value. The model
                    // changes only through that handler, and the next render passes iv.Counted
                    // back to the box.
                    __builder5.AddComponentParameter(619, "CheckedChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, new Action<bool>(v => ToggleInterruptionCounted(iv.Id, v)))));
                    __builder5.CloseComponent();
                }
                    ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(621, "\r\n                    ");
                __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(622);
                __builder4.AddComponentParameter(623, "Caption", (object)"");
                __builder4.AddComponentParameter(624, "Width", (object)"46");
                __builder4.AddAttribute(625, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                {
                    var iv = (Z2Interruption)context.DataItem;
                    __builder5.OpenComponent<DevExpress.Blazor.DxButton>(626);
                    __builder5.AddComponentParameter(627, "Text", (object)"×");
                    __builder5.AddComponentParameter(628, "RenderStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ButtonRenderStyle>(ButtonRenderStyle.Primary));
                    // The delete button passes only iv.Id to DeleteInterruption, so the handler
                    // locates the interruption by its Id rather than by the object or row
                    // position.
                    __builder5.AddComponentParameter(629, "Click", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteInterruption(iv.Id))));
                    __builder5.CloseComponent();
                }
                    ));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(630, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(631);
        __builder2.AddComponentParameter(632, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabResults"]));
        __builder2.AddAttribute(633, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            // Results page: a mode switch (by section or by category) and unit chips. Below them
            // come the table for the chosen mode, then a chart, plus a dispersion chart in section
            // mode when a row is selected.
            __builder3.OpenElement(634, "div");
            __builder3.AddAttribute(635, "class", "sdd-rezultati-controls");
            __builder3.AddAttribute(636, "style", "margin-bottom:0.75rem;display:flex;gap:1rem;flex-wrap:wrap");
            __builder3.OpenElement(637, "div");
            __builder3.AddAttribute(638, "class", "mma-chip-row");
            __builder3.AddAttribute(639, "role", "group");
            __builder3.AddAttribute(640, "aria-label", Loc["z2.resultKind"]);
            __builder3.OpenElement(641, "button");
            __builder3.AddAttribute(642, "class", "mma-chip " + (_bySection ? "active" : ""));
            // The flag is set before Refresh(false) runs, so Refresh sees the new mode; the
            // dimension chips further down keep the same order, setting _selectedDim first.
            __builder3.AddAttribute(643, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _bySection = true; Refresh(false); }));
            __builder3.AddContent(644, Loc["z2.bySection"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(645, "\r\n                ");
            __builder3.OpenElement(646, "button");
            __builder3.AddAttribute(647, "class", "mma-chip " + (!_bySection ? "active" : ""));
            __builder3.AddAttribute(648, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _bySection = false; Refresh(false); }));
            __builder3.AddContent(649, Loc["z2.byCategory"]);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(650, "\r\n            ");
            // Diskretna izbira časovne enote rezultatov (mmax vzorec: chip-row).
            __builder3.OpenElement(651, "div");
            // Unit chips come from _units. The same loop appears in the settings tab; both call
            // SetGridUnit and both read _gridUnit for the active class, so a unit chosen in either
            // place shows as active in both.
            __builder3.AddAttribute(652, "class", "mma-chip-row");
            __builder3.AddAttribute(653, "role", "group");
            __builder3.AddAttribute(654, "aria-label", Loc["z2.unit"]);
            foreach (var u in _units)
            {
                // The copy into unit gives each button's handler its own value to pass to
                // SetGridUnit and to compare against _gridUnit.
                var unit = u;
                __builder3.OpenElement(655, "button");
                __builder3.AddAttribute(656, "class", "mma-chip " + (_gridUnit == unit ? "active" : ""));
                __builder3.AddAttribute(657, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetGridUnit(unit)));
                __builder3.AddContent(658, UnitLabel(unit));
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            __builder3.CloseElement();
            // In section mode the grid and its summary appear only when _sectionResults has rows;
            // otherwise a hint is shown, and the chart block further down is skipped by the same
            // count test.
            if (_bySection)
            {
                if (_sectionResults.Count == 0)
                {
                    __builder3.OpenElement(659, "p");
                    __builder3.AddAttribute(660, "class", "mma-empty-hint");
                    __builder3.AddContent(661, Loc["z2.noDataSections"]);
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenComponent<DevExpress.Blazor.DxGrid>(662);
                    __builder3.AddComponentParameter(663, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(_sectionResults));
                    __builder3.AddComponentParameter(664, "ShowAllRows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // Single selection with row click: clicking a row reports it to
                    // OnResultRowSelected, and the grid shows _selectedResultItem as selected. The
                    // same field drives the dispersion chart at the bottom of the page, which
                    // reads its Name and SectionId.
                    __builder3.AddComponentParameter(665, "SelectionMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<GridSelectionMode>(GridSelectionMode.Single));
                    __builder3.AddComponentParameter(666, "AllowSelectRowByClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // _selectedResultItem is passed as a plain object; while it is null no row
                    // shows as selected, and the dispersion block below is not rendered.
                    __builder3.AddComponentParameter(667, "SelectedDataItem", (object)_selectedResultItem);
                    __builder3.AddComponentParameter(668, "SelectedDataItemChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<object>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<object>(this, new Action<object>(OnResultRowSelected))));
                    __builder3.AddAttribute(669, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(670);
                        __builder4.AddComponentParameter(671, "FieldName", (object)"Ordinal");
                        __builder4.AddComponentParameter(672, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colNoDot"]));
                        __builder4.AddComponentParameter(673, "Width", (object)"60");
                        // SortIndex 0 makes Ordinal the initial sort column, so rows are listed by
                        // Ordinal whatever order _sectionResults holds them in.
                        __builder4.AddComponentParameter(674, "SortIndex", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(676, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(677);
                        __builder4.AddComponentParameter(678, "FieldName", (object)"Name");
                        __builder4.AddComponentParameter(679, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.section"]));
                        __builder4.AddComponentParameter(680, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(PwName));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(681, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(682);
                        __builder4.AddComponentParameter(683, "FieldName", (object)"MeasurementCount");
                        __builder4.AddComponentParameter(684, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colMeasurements"]));
                        __builder4.AddComponentParameter(685, "Width", (object)"80");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(686, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(687);
                        __builder4.AddComponentParameter(688, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colAvgL"]));
                        __builder4.AddComponentParameter(689, "Width", (object)"90");
                        __builder4.AddAttribute(690, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2SectionResult)context.DataItem;
                            // The average rating is rounded up to a whole number before display:
                            // 97.2 shows as 98 and 97.0 as 97. Math.Ceiling rounds toward positive
                            // infinity, so an average of -2.5 would show as -2.
                            __builder5.AddContent(691, Math.Ceiling(r.AvgPerformance).ToString("0"));
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(692, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(693);
                        // The caption takes the current unit label through UnitLabel(_gridUnit),
                        // so the headers change with the unit chips on the next render.
                        __builder4.AddComponentParameter(694, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc.F("z2.colAvgTiUnit", UnitLabel(_gridUnit))));
                        __builder4.AddComponentParameter(695, "Width", (object)"120");
                        __builder4.AddAttribute(696, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2SectionResult)context.DataItem;
                            __builder5.OpenElement(697, "span");
                            __builder5.AddAttribute(698, "class", "num-mono");
                            __builder5.AddContent(699, Fdec(r.AvgTimePerUnitSeconds));
                            __builder5.CloseElement();
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(700, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(701);
                        __builder4.AddComponentParameter(702, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc.F("z2.colNormalUnit", UnitLabel(_gridUnit))));
                        __builder4.AddComponentParameter(703, "Width", (object)"120");
                        __builder4.AddAttribute(704, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2SectionResult)context.DataItem;
                            __builder5.OpenElement(705, "span");
                            __builder5.AddAttribute(706, "class", "num-mono");
                            __builder5.AddContent(707, Fdec(r.NormalTimePerUnitSeconds));
                            __builder5.CloseElement();
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(708, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(709);
                        __builder4.AddComponentParameter(710, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc.F("z2.colTotalUnit", UnitLabel(_gridUnit))));
                        __builder4.AddComponentParameter(711, "Width", (object)"120");
                        __builder4.AddAttribute(712, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2SectionResult)context.DataItem;
                            __builder5.OpenElement(713, "span");
                            __builder5.AddAttribute(714, "class", "num-mono");
                            // Total time per section comes from the _tiTotals lookup by SectionId,
                            // not from the result row itself. A section with no entry gets the
                            // value type's default, zero for a numeric type, instead of raising
                            // KeyNotFoundException.
                            __builder5.AddContent(715, Fdec(_tiTotals.GetValueOrDefault(r.SectionId)));
                            __builder5.CloseElement();
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(716, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(717);
                        __builder4.AddComponentParameter(718, "Caption", (object)"ε %");
                        __builder4.AddComponentParameter(719, "Width", (object)"80");
                        __builder4.AddAttribute(720, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2SectionResult)context.DataItem;
                            // Epsilon is a fraction turned into a percent with one decimal: 0.0473
                            // becomes 4.7 and 0.05 becomes 5.0. F1 uses the current culture, so
                            // the decimal separator follows the user's locale, unlike the ε inputs
                            // in settings, which use the invariant culture.
                            __builder5.AddContent(721, (r.Epsilon * 100.0).ToString("F1"));
                            __builder5.AddMarkupContent(722, "%\r\n                            ");
                        }
                            ));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.OpenElement(723, "div");
                    // Summary line under the section grid: the cycle time in the caption's unit,
                    // and the overall epsilon with a coloured dot in front.
                    __builder3.AddAttribute(724, "style", "margin-top:0.75rem;display:flex;gap:2rem;font-size:0.9rem");
                    __builder3.OpenElement(725, "span");
                    __builder3.OpenElement(726, "strong");
                    __builder3.AddContent(727, Loc.F("z2.cycleTimeUnit", UnitLabel(_gridUnit)));
                    __builder3.CloseElement();
                    __builder3.AddContent(728, " ");
                    __builder3.OpenElement(729, "span");
                    __builder3.AddAttribute(730, "class", "num-mono");
                    __builder3.AddContent(731, Fdec(_cycleTimeSeconds));
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(732, "\r\n                    ");
                    __builder3.OpenElement(733, "span");
                    __builder3.OpenElement(734, "span");
                    // The dot's class is the fixed z2-eps-dot plus whatever StudyEpsDotCss()
                    // returns; the title comes from the localized z2.studyEpsTitle string.
                    __builder3.AddAttribute(735, "class", "z2-eps-dot " + StudyEpsDotCss());
                    __builder3.AddAttribute(736, "title", Loc["z2.studyEpsTitle"]);
                    __builder3.CloseElement();
                    __builder3.OpenElement(737, "strong");
                    __builder3.AddContent(738, Loc["z2.overallEps"]);
                    __builder3.CloseElement();
                    __builder3.AddContent(739, " ");
                    // Overall epsilon follows the same fraction-to-percent rule as the grid
                    // column: 0.031 shows as 3.1, with the percent sign added as a separate piece
                    // of content.
                    __builder3.AddContent(740, (_overallEpsilon * 100.0).ToString("F1"));
                    __builder3.AddContent(741, "%");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
            }
            else
            {
                // Category mode: one chip per dimension in _availableDims. The label is
                // dim.ToString(), so it shows the dimension value's own text rather than a
                // localized string.
                __builder3.OpenElement(742, "div");
                __builder3.AddAttribute(743, "class", "mma-chip-row");
                __builder3.AddAttribute(744, "role", "group");
                __builder3.AddAttribute(745, "aria-label", Loc["z2.catDim"]);
                __builder3.AddAttribute(746, "style", "margin-bottom:0.75rem");
                foreach (var d in _availableDims)
                {
                    var dim = d;
                    __builder3.OpenElement(747, "button");
                    __builder3.AddAttribute(748, "class", "mma-chip " + (_selectedDim == dim ? "active" : ""));
                    // The handler writes _selectedDim before calling Refresh(false), so the
                    // refresh works on the newly chosen dimension. Each chip has its own dim copy
                    // and passes its own dimension.
                    __builder3.AddAttribute(749, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _selectedDim = dim; Refresh(false); }));
                    __builder3.AddContent(750, dim.ToString());
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
                // With no category results for the chosen dimension a hint replaces the grid; the
                // chart block below is skipped too, because in this mode its condition tests
                // _categoryResults.
                if (_categoryResults.Count == 0)
                {
                    __builder3.OpenElement(751, "p");
                    __builder3.AddAttribute(752, "class", "mma-empty-hint");
                    __builder3.AddContent(753, Loc["z2.noDataDim"]);
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenComponent<DevExpress.Blazor.DxGrid>(754);
                    __builder3.AddComponentParameter(755, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(_categoryResults));
                    __builder3.AddComponentParameter(756, "ShowAllRows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder3.AddAttribute(757, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(758);
                        __builder4.AddComponentParameter(759, "FieldName", (object)"Code");
                        __builder4.AddComponentParameter(760, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colCode"]));
                        __builder4.AddComponentParameter(761, "Width", (object)"100");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(762, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(763);
                        __builder4.AddComponentParameter(764, "FieldName", (object)"Name");
                        __builder4.AddComponentParameter(765, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colName"]));
                        __builder4.AddComponentParameter(766, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(PwName));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(767, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(768);
                        __builder4.AddComponentParameter(769, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc.F("z2.colTimeUnit", UnitLabel(_gridUnit))));
                        __builder4.AddComponentParameter(770, "Width", (object)"100");
                        __builder4.AddAttribute(771, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            // The time column sends the category's total seconds through Fdec,
                            // while the caption names the unit label of _gridUnit.
                            var r = (Z2CategoryResult)context.DataItem;
                            __builder5.OpenElement(772, "span");
                            __builder5.AddAttribute(773, "class", "num-mono");
                            __builder5.AddContent(774, Fdec(r.TotalSeconds));
                            __builder5.CloseElement();
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(775, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(776);
                        __builder4.AddComponentParameter(777, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.share"]));
                        __builder4.AddComponentParameter(778, "Width", (object)"90");
                        __builder4.AddAttribute(779, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridDataColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                        {
                            var r = (Z2CategoryResult)context.DataItem;
                            // TimeFraction is multiplied by 100 and shown with one decimal: 0.25
                            // becomes 25.0, followed by a percent sign as separate markup.
                            __builder5.AddContent(780, (r.TimeFraction * 100.0).ToString("F1"));
                            __builder5.AddMarkupContent(781, "%\r\n                            ");
                        }
                            ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(782, "\r\n                        ");
                        __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(783);
                        __builder4.AddComponentParameter(784, "FieldName", (object)"Count");
                        __builder4.AddComponentParameter(785, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colNoDot"]));
                        __builder4.AddComponentParameter(786, "Width", (object)"60");
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }
            }
            // Večji blok na dnu: prikaz rezultatov kot graf (stolpci + torte) — SVG, analog generatorja grafov.
            if (_bySection ? _sectionResults.Count > 0 : _categoryResults.Count > 0)
            {
                // The chart block appears only when the active mode's result list has rows, the
                // same test that chooses between grid and hint above, so RezultatiChartSvg is
                // called only when that list is not empty.
                __builder3.OpenElement(787, "div");
                __builder3.AddAttribute(788, "class", "z2-rez-chart");
                __builder3.OpenElement(789, "div");
                __builder3.AddAttribute(790, "class", "z2-rez-chart-head");
                __builder3.OpenElement(791, "div");
                __builder3.AddAttribute(792, "class", "mma-eyebrow");
                __builder3.AddContent(793, Loc["z2.chart"]);
                __builder3.CloseElement();
                // Metric chips differ by mode: section mode sets _secMetric to "avg", "normal" or
                // "total", and category mode sets _catMetric to "cas" or "pct". Two separate
                // fields let each mode keep its own choice across mode switches.
                if (_bySection)
                {
                    __builder3.OpenElement(794, "div");
                    __builder3.AddAttribute(795, "class", "mma-chip-row");
                    __builder3.AddAttribute(796, "role", "group");
                    __builder3.AddAttribute(797, "aria-label", Loc["z2.metric"]);
                    __builder3.AddAttribute(798, "style", "gap:0.3rem");
                    __builder3.OpenElement(799, "button");
                    __builder3.AddAttribute(800, "class", "mma-chip " + (_secMetric == "avg" ? "active" : ""));
                    __builder3.AddAttribute(801, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _secMetric = "avg"));
                    __builder3.AddContent(802, Loc["z2.avgTiPerUnit"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(803, "\r\n                            ");
                    __builder3.OpenElement(804, "button");
                    __builder3.AddAttribute(805, "class", "mma-chip " + (_secMetric == "normal" ? "active" : ""));
                    __builder3.AddAttribute(806, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _secMetric = "normal"));
                    __builder3.AddContent(807, Loc["z2.normalTimeT"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(808, "\r\n                            ");
                    __builder3.OpenElement(809, "button");
                    __builder3.AddAttribute(810, "class", "mma-chip " + (_secMetric == "total" ? "active" : ""));
                    __builder3.AddAttribute(811, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _secMetric = "total"));
                    __builder3.AddContent(812, Loc["z2.totalTime"]);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else
                {
                    __builder3.OpenElement(813, "div");
                    __builder3.AddAttribute(814, "class", "mma-chip-row");
                    __builder3.AddAttribute(815, "role", "group");
                    __builder3.AddAttribute(816, "aria-label", Loc["z2.metric"]);
                    __builder3.AddAttribute(817, "style", "gap:0.3rem");
                    __builder3.OpenElement(818, "button");
                    __builder3.AddAttribute(819, "class", "mma-chip " + (_catMetric == "cas" ? "active" : ""));
                    __builder3.AddAttribute(820, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _catMetric = "cas"));
                    __builder3.AddContent(821, Loc["z2.time"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(822, "\r\n                            ");
                    __builder3.OpenElement(823, "button");
                    __builder3.AddAttribute(824, "class", "mma-chip " + (_catMetric == "pct" ? "active" : ""));
                    __builder3.AddAttribute(825, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _catMetric = "pct"));
                    __builder3.AddContent(826, Loc["z2.share"]);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                // Chart type chips set _chartType to "bar" or "pie". This one field serves both
                // modes, so the chosen type carries over when switching between section and
                // category results.
                __builder3.OpenElement(827, "div");
                __builder3.AddAttribute(828, "class", "mma-chip-row");
                __builder3.AddAttribute(829, "role", "group");
                __builder3.AddAttribute(830, "aria-label", Loc["z2.chartType"]);
                __builder3.AddAttribute(831, "style", "gap:0.3rem");
                __builder3.OpenElement(832, "button");
                __builder3.AddAttribute(833, "class", "mma-chip " + (_chartType == "bar" ? "active" : ""));
                __builder3.AddAttribute(834, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _chartType = "bar"));
                __builder3.AddContent(835, Loc["z2.bars"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(836, "\r\n                        ");
                __builder3.OpenElement(837, "button");
                __builder3.AddAttribute(838, "class", "mma-chip " + (_chartType == "pie" ? "active" : ""));
                __builder3.AddAttribute(839, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _chartType = "pie"));
                __builder3.AddContent(840, Loc["z2.pie"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(841, "\r\n                    ");
                // The results copy button sits in the same header row as the chips and passes
                // "z2rezchart" to CopyChart.
                __builder3.OpenElement(842, "button");
                __builder3.AddAttribute(843, "class", "mma-btn z2-copy-btn");
                __builder3.AddAttribute(844, "onclick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyChart("z2rezchart")));
                __builder3.AddContent(845, Loc["z2.copyImg"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(846, "\r\n                ");
                // RezultatiChartSvg() receives no arguments, so the mode, metric and chart type it
                // reflects come from component state at render time; its output fills the chart
                // container below the header.
                __builder3.AddContent(847, RezultatiChartSvg());
                __builder3.CloseElement();
                // The dispersion chart needs both section mode and a selected row; in category
                // mode _bySection is false, so the block is not rendered whatever
                // _selectedResultItem holds.
                if (_bySection && _selectedResultItem != null)
                {
                    __builder3.OpenElement(848, "div");
                    __builder3.AddAttribute(849, "class", "z2-rez-chart");
                    __builder3.OpenElement(850, "div");
                    __builder3.AddAttribute(851, "class", "z2-rez-chart-head");
                    __builder3.OpenElement(852, "div");
                    __builder3.AddAttribute(853, "class", "mma-eyebrow");
                    // The heading puts the selected item's Name into the localized z2.dispersionOf
                    // text, and DispersionSvg gets its SectionId, so heading and chart describe
                    // the same row.
                    __builder3.AddContent(854, Loc.F("z2.dispersionOf", _selectedResultItem.Name));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(855, "\r\n                        ");
                    __builder3.OpenElement(856, "button");
                    __builder3.AddAttribute(857, "class", "mma-btn z2-copy-btn");
                    __builder3.AddAttribute(858, "onclick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopyChart("z2dispchart")));
                    __builder3.AddContent(859, Loc["z2.copyImg"]);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(860, "\r\n                    ");
                    __builder3.AddContent(861, DispersionSvg(_selectedResultItem.SectionId));
                    __builder3.CloseElement();
                }
            }
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(862, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(863);
        __builder2.AddComponentParameter(864, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabSections"]));
        __builder2.AddAttribute(865, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            __builder3.OpenElement(866, "div");
            __builder3.AddAttribute(867, "class", "sdd-nastavitve-section");
            __builder3.OpenElement(868, "div");
            __builder3.AddAttribute(869, "class", "mma-eyebrow");
            __builder3.AddAttribute(870, "style", "margin-bottom:0.5rem");
            __builder3.AddContent(871, Loc["z2.sectionsTags"]);
            __builder3.CloseElement();
            // Sections page: a localized heading, then either a hint when the analysis has no
            // sections, or an editable grid over Ordered() with per-row action buttons and a
            // form-style editor.
            if (_analysis.Sections.Count == 0)
            {
                __builder3.OpenElement(873, "p");
                __builder3.AddAttribute(874, "class", "mma-empty-hint");
                __builder3.AddContent(875, Loc["z2.noSectionsAdd"]);
                __builder3.CloseElement();
            }
            else
            {
                __builder3.OpenComponent<DevExpress.Blazor.DxGrid>(876);
                // The grid shows Ordered() rather than _analysis.Sections directly, while the up
                // and down rules below compare each section's Order with 0 and with
                // _analysis.Sections.Count - 1.
                __builder3.AddComponentParameter(877, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(Ordered()));
                __builder3.AddComponentParameter(878, "ShowAllRows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                // EditForm mode shows the EditFormTemplate below for the row being edited.
                // OnCustomizeSectionEditModel runs when the grid prepares the edit model the form
                // casts to Z2Section, and OnSectionEditSaving runs when the form is saved.
                __builder3.AddComponentParameter(879, "EditMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<GridEditMode>(GridEditMode.EditForm));
                __builder3.AddComponentParameter(880, "CustomizeEditModel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<GridCustomizeEditModelEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<GridCustomizeEditModelEventArgs>(this, new Action<GridCustomizeEditModelEventArgs>(OnCustomizeSectionEditModel))));
                __builder3.AddComponentParameter(881, "EditModelSaving", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<GridEditModelSavingEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<GridEditModelSavingEventArgs>(this, new Action<GridEditModelSavingEventArgs>(OnSectionEditSaving))));
                __builder3.AddAttribute(882, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // The command column uses its own template instead of the grid's default
                    // command buttons, so editing starts only through the pencil button below.
                    __builder4.OpenComponent<DevExpress.Blazor.DxGridCommandColumn>(883);
                    __builder4.AddComponentParameter(884, "Width", (object)"170");
                    __builder4.AddAttribute(885, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridCommandColumnCellDisplayTemplateContext>)((context) => __builder5 =>
                    {
                        // Every action button in this cell is built from the same s, so all of
                        // them act on the section of this row.
                        var s = (Z2Section)context.DataItem;
                        __builder5.OpenElement(886, "button");
                        __builder5.AddAttribute(887, "class", "mma-btn");
                        __builder5.AddAttribute(888, "style", "padding:2px 6px");
                        __builder5.AddAttribute(889, "title", Loc["z2.edit"]);
                        // Editing starts through _odsekiGrid, the reference captured at the end of
                        // this grid's markup. StartEditRowAsync gets the row's visible index from
                        // the cell context, its position in the current grid view, not the
                        // section's Order or Id. The reference is assigned when the grid renders,
                        // before any of its buttons can be clicked.
                        __builder5.AddAttribute(890, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _odsekiGrid.StartEditRowAsync(context.VisibleIndex)));
                        __builder5.AddContent(891, "✎");
                        __builder5.CloseElement();
                        __builder5.AddMarkupContent(892, "\r\n                                ");
                        __builder5.OpenElement(893, "button");
                        __builder5.AddAttribute(894, "class", "mma-btn");
                        __builder5.AddAttribute(895, "style", "padding:2px 6px");
                        __builder5.AddAttribute(896, "title", Loc["z2.deleteSection"]);
                        // Delete and copy pass the section's Id, so they act on the intended
                        // section wherever it is shown in the grid.
                        __builder5.AddAttribute(897, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteSectionClicked(s.Id)));
                        __builder5.AddMarkupContent(898, "&#128465;");
                        __builder5.CloseElement();
                        __builder5.AddMarkupContent(899, "\r\n                                ");
                        __builder5.OpenElement(900, "button");
                        __builder5.AddAttribute(901, "class", "mma-btn");
                        __builder5.AddAttribute(902, "style", "padding:2px 6px");
                        __builder5.AddAttribute(903, "title", Loc["z2.copySection"]);
                        __builder5.AddAttribute(904, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CopySection(s.Id)));
                        __builder5.AddContent(905, "⧉");
                        __builder5.CloseElement();
                        __builder5.AddMarkupContent(906, "\r\n                                ");
                        __builder5.OpenElement(907, "button");
                        __builder5.AddAttribute(908, "class", "mma-btn");
                        __builder5.AddAttribute(909, "style", "padding:2px 6px");
                        // Up is disabled for Order 0 and down for an Order at or above Count - 1.
                        // With three sections ordered 0, 1 and 2, the first has up disabled, the
                        // last has down disabled (2 >= 2) and the middle has both enabled. A true
                        // bool makes Blazor emit the disabled attribute; false omits it.
                        __builder5.AddAttribute(910, "disabled", (bool)(s.Order == 0));
                        __builder5.AddAttribute(911, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveSection(s.Id, -1)));
                        __builder5.AddContent(912, "↑");
                        __builder5.CloseElement();
                        __builder5.AddMarkupContent(913, "\r\n                                ");
                        __builder5.OpenElement(914, "button");
                        __builder5.AddAttribute(915, "class", "mma-btn");
                        __builder5.AddAttribute(916, "style", "padding:2px 6px");
                        __builder5.AddAttribute(917, "disabled", (bool)(s.Order >= _analysis.Sections.Count - 1));
                        __builder5.AddAttribute(918, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveSection(s.Id, 1)));
                        __builder5.AddContent(919, "↓");
                        __builder5.CloseElement();
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(920, "\r\n                        ");
                    __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(921);
                    __builder4.AddComponentParameter(922, "FieldName", (object)"Name");
                    __builder4.AddComponentParameter(923, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colName"]));
                    __builder4.AddComponentParameter(924, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(200));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(925, "\r\n                        ");
                    __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(926);
                    __builder4.AddComponentParameter(927, "FieldName", (object)"MeasurementPoint");
                    __builder4.AddComponentParameter(928, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.measPoint"]));
                    __builder4.AddComponentParameter(929, "MinWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(180));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(930, "\r\n                        ");
                    __builder4.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(931);
                    __builder4.AddComponentParameter(932, "FieldName", (object)"DefaultQuantity");
                    // The DefaultQuantity column is captioned with a literal "m", unlike most
                    // captions here, which come from Loc.
                    __builder4.AddComponentParameter(933, "Caption", (object)"m");
                    __builder4.AddComponentParameter(934, "Width", (object)"90");
                    __builder4.CloseComponent();
                }));
                __builder3.AddAttribute(935, "EditFormTemplate", (Microsoft.AspNetCore.Components.RenderFragment<GridEditFormTemplateContext>)((ec) => __builder4 =>
                {
                    // The form edits the edit model directly: every text box and spin edit below
                    // writes through a setter lambda into sec. The parameter editor writes into
                    // _editParams, a separate list, and not into sec.
                    var sec = (Z2Section)ec.EditModel;
                    __builder4.OpenComponent<DevExpress.Blazor.DxFormLayout>(936);
                    __builder4.AddAttribute(937, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(938);
                        __builder5.AddComponentParameter(939, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.colName"]));
                        __builder5.AddComponentParameter(940, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                        __builder5.AddAttribute(941, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DevExpress.Blazor.DxTextBox>(942);
                            __builder6.AddComponentParameter(943, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(sec.Name));
                            // Two-way binding spelled out: Text shows sec.Name, TextChanged stores
                            // the new text into sec.Name through the setter, and TextExpression
                            // names the bound property for validation. MeasurementPoint below uses
                            // the same pattern.
                            __builder6.AddComponentParameter(944, "TextChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, EventCallback.Factory.CreateInferred(this, __value => sec.Name = __value, sec.Name))));
                            __builder6.AddComponentParameter(945, "TextExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>(() => sec.Name));
                            __builder6.CloseComponent();
                        })))
                        );
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(946, "\r\n                            ");
                        __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(947);
                        __builder5.AddComponentParameter(948, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.measPoint"]));
                        __builder5.AddComponentParameter(949, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                        __builder5.AddAttribute(950, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DevExpress.Blazor.DxTextBox>(951);
                            __builder6.AddComponentParameter(952, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(sec.MeasurementPoint));
                            __builder6.AddComponentParameter(953, "TextChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, EventCallback.Factory.CreateInferred(this, __value => sec.MeasurementPoint = __value, sec.MeasurementPoint))));
                            __builder6.AddComponentParameter(954, "TextExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>(() => sec.MeasurementPoint));
                            __builder6.CloseComponent();
                        })))
                        );
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(955, "\r\n                            ");
                        __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(956);
                        __builder5.AddComponentParameter(957, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.defQtyM"]));
                        __builder5.AddComponentParameter(958, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
                        __builder5.AddAttribute(959, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DevExpress.Blazor.DxSpinEdit<double>>(960);
                            // Default quantity is held between 0.01 and 9999 by the spin edit, so
                            // its own controls cannot go down to zero or below.
                            __builder6.AddComponentParameter(961, "MinValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.01));
                            __builder6.AddComponentParameter(962, "MaxValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(9999d));
                            __builder6.AddComponentParameter(963, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(sec.DefaultQuantity));
                            __builder6.AddComponentParameter(964, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<double>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, EventCallback.Factory.CreateInferred(this, __value => sec.DefaultQuantity = __value, sec.DefaultQuantity))));
                            __builder6.AddComponentParameter(965, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<double>>>(() => sec.DefaultQuantity));
                            __builder6.CloseComponent();
                        })))
                        );
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(966, "\r\n                            ");
                        __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(967);
                        __builder5.AddComponentParameter(968, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.defL"]));
                        __builder5.AddComponentParameter(969, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
                        __builder5.AddAttribute(970, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DevExpress.Blazor.DxSpinEdit<int>>(971);
                            // Default rating is an int from 70 to 130 stepping by 5: from 100 the
                            // spin buttons move to 105 or 95 and stop at either end of that range.
                            __builder6.AddComponentParameter(972, "MinValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(70));
                            __builder6.AddComponentParameter(973, "MaxValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(130));
                            __builder6.AddComponentParameter(974, "Increment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(5));
                            __builder6.AddComponentParameter(975, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(sec.DefaultRating));
                            __builder6.AddComponentParameter(976, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, EventCallback.Factory.CreateInferred(this, __value => sec.DefaultRating = __value, sec.DefaultRating))));
                            __builder6.AddComponentParameter(977, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<int>>>(() => sec.DefaultRating));
                            __builder6.CloseComponent();
                        })))
                        );
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(978, "\r\n                            ");
                        __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(979);
                        __builder5.AddComponentParameter(980, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.targetEpsPct"]));
                        __builder5.AddComponentParameter(981, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
                        __builder5.AddAttribute(982, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DevExpress.Blazor.DxSpinEdit<double>>(983);
                            // Per-section target epsilon runs from 0.1 to 100 in steps of 0.5,
                            // with the z2.targetEpsPct caption; from 5 the spin buttons move to
                            // 5.5 or 4.5.
                            __builder6.AddComponentParameter(984, "MinValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.1));
                            __builder6.AddComponentParameter(985, "MaxValue", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(100d));
                            __builder6.AddComponentParameter(986, "Increment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.5));
                            __builder6.AddComponentParameter(987, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(sec.TargetEpsilon));
                            __builder6.AddComponentParameter(988, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<double>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, EventCallback.Factory.CreateInferred(this, __value => sec.TargetEpsilon = __value, sec.TargetEpsilon))));
                            __builder6.AddComponentParameter(989, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<double>>>(() => sec.TargetEpsilon));
                            __builder6.CloseComponent();
                        })))
                        );
                        __builder5.CloseComponent();
                        // The parameter editor is added only when ParamsOn is true; otherwise the
                        // form holds only the fixed fields and the dimension combos.
                        if (ParamsOn)
                        {
                            __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(991);
                            __builder5.AddComponentParameter(992, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                            __builder5.AddAttribute(993, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenElement(994, "div");
                                __builder6.AddAttribute(995, "class", "z2-params-editor");
                                // The editor receives _editParams as its list, plus callbacks for
                                // add, update and remove, which change that list in place before
                                // the re-render passes it back.
                                __builder6.OpenComponent<Z2ParametersEditor>(996);
                                __builder6.AddComponentParameter(997, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.params.sectionTitle"]));
                                __builder6.AddComponentParameter(998, "Parameters", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Z2Parameter>>(_editParams));
                                // TakenLabels comes from LegacyLabels(). ValueCount is given as a
                                // function, so each count is worked out by Z2Parameters.ValueCount
                                // over the whole _analysis only when the editor asks about a
                                // specific parameter Id.
                                __builder6.AddComponentParameter(999, "TakenLabels", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyCollection<string>>(LegacyLabels()));
                                __builder6.AddComponentParameter(1000, "ValueCount", (object)new Func<Guid, int>(id => Z2Parameters.ValueCount(_analysis, id)));
                                // Adding creates a Z2Parameter with a fresh Guid and this
                                // section's Id. The editor's Label becomes Name, and Symbol, Unit
                                // and Default are copied as given, with the new item appended to
                                // _editParams.
                                __builder6.AddComponentParameter(1001, "OnAdd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<(string Label, string? Symbol, string? Unit, double Default)>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(string Label, string? Symbol, string? Unit, double Default)>(this, new Action<(string Label, string? Symbol, string? Unit, double Default)>(p => _editParams.Add(new Z2Parameter { Id = Guid.NewGuid(), SectionId = sec.Id, Name = p.Label, Symbol = p.Symbol, Unit = p.Unit, Default = p.Default })))));
                                __builder6.AddComponentParameter(1002, "OnUpdate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<(Guid Id, string Label, string? Symbol, string? Unit, double Default)>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(Guid Id, string Label, string? Symbol, string? Unit, double Default)>(this, new Action<(Guid Id, string Label, string? Symbol, string? Unit, double Default)>(p =>
                                {
                                    // Update looks the parameter up by Id in _editParams and
                                    // overwrites Name, Symbol, Unit and Default in place; an Id
                                    // not found in the list is ignored without error.
                                    var f = _editParams.FirstOrDefault(x => x.Id == p.Id);
                                    if (f != null)
                                    {
                                        f.Name = p.Label;
                                        f.Symbol = p.Symbol;
                                        f.Unit = p.Unit;
                                        f.Default = p.Default;
                                    }
                                }))));
                                // RemoveAll drops every entry with that Id and does nothing when
                                // none matches, so removing the same parameter twice leaves the
                                // list as after the first removal.
                                __builder6.AddComponentParameter(1003, "OnRemove", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Guid>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Guid>(this, new Action<Guid>(pid => _editParams.RemoveAll(x => x.Id == pid)))));
                                __builder6.CloseComponent();
                                __builder6.CloseElement();
                            })))
                            );
                            __builder5.CloseComponent();
                        }
                        // One combo box per available dimension, listing _catalog.Values(dim) and
                        // showing each category's Code. The dim copy makes each combo's handler
                        // write the tag for its own dimension.
                        foreach (var d in _availableDims)
                        {
                            var dim = d;
                            __builder5.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(1004);
                            __builder5.AddComponentParameter(1005, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(dim.ToString()));
                            __builder5.AddComponentParameter(1006, "ColSpanMd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
                            __builder5.AddAttribute(1007, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<DevExpress.Blazor.DxComboBox<Category, Category>>(1008);
                                __builder6.AddComponentParameter(1009, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Category>>(_catalog.Values(dim)));
                                // The shown value comes from GetSectionTagObject(sec, dim) on
                                // every render, so it reflects whatever id is currently stored in
                                // sec.CategoryTags for that dimension.
                                __builder6.AddComponentParameter(1010, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Category>(GetSectionTagObject(sec, dim)));
                                // Choosing a category stores its Id in sec.CategoryTags under the
                                // dimension; the indexer adds the key when it is missing and
                                // overwrites it otherwise. A null selection stores null through
                                // c?.Id instead of throwing.
                                __builder6.AddComponentParameter(1011, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Category>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Category>(this, new Action<Category>(c => sec.CategoryTags[dim] = c?.Id))));
                                __builder6.AddComponentParameter(1012, "TextFieldName", (object)"Code");
                                // NullText shows a dash while no category is selected. The clear
                                // button is never displayed and validation is turned off for this
                                // combo.
                                __builder6.AddComponentParameter(1013, "NullText", (object)"—");
                                __builder6.AddComponentParameter(1014, "ValidationEnabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
                                __builder6.AddComponentParameter(1015, "ClearButtonDisplayMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DataEditorClearButtonDisplayMode>(DataEditorClearButtonDisplayMode.Never));
                                __builder6.CloseComponent();
                            })))
                            );
                            __builder5.CloseComponent();
                        }
                    }));
                    __builder4.CloseComponent();
                }));
                // Stores the grid instance in _odsekiGrid each time this grid renders, and the
                // pencil buttons call StartEditRowAsync on it. The grid exists only when at least
                // one section does, so this line does not run while the section list is empty.
                __builder3.AddComponentReferenceCapture(1016, __value => _odsekiGrid = (DevExpress.Blazor.DxGrid)__value);
                __builder3.CloseComponent();
            }
            __builder3.CloseElement();
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(936, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(937);
        __builder2.AddComponentParameter(938, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.tabSettings"]));
        // Settings page: decimals, whether the tᵢ row is shown, the section and study target ε
        // inputs, and the result unit chips.
        __builder2.AddAttribute(939, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            // Decimalke — chip-row (mmax vzorec).
            __builder3.OpenElement(940, "div");
            // The decimals chip row offers the values 0 to 3 inclusive, four buttons. The chip
            // equal to _decimals is marked active, and a click passes its value to SetDecimals.
            __builder3.AddAttribute(941, "class", "sdd-nastavitve-section mma-settings-group");
            __builder3.OpenElement(942, "div");
            __builder3.AddAttribute(943, "class", "mma-eyebrow");
            __builder3.AddContent(944, Loc["z2.decimalsTitle"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(945, "\r\n            ");
            __builder3.OpenElement(946, "div");
            __builder3.AddAttribute(947, "class", "mma-chip-row");
            __builder3.AddAttribute(948, "role", "group");
            __builder3.AddAttribute(949, "aria-label", Loc["z2.decimals"]);
            for (var dec = 0; dec <= 3; dec++)
            {
                // dd is needed because the for loop has a single dec variable for all iterations.
                // Without the copy every lambda would capture that one variable, which holds 4
                // once the loop ends, so every button would call SetDecimals(4).
                var dd = dec;
                __builder3.OpenElement(950, "button");
                __builder3.AddAttribute(951, "class", "mma-chip " + (_decimals == dd ? "active" : ""));
                __builder3.AddAttribute(952, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetDecimals(dd)));
                __builder3.AddContent(953, dd);
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(954, "\r\n\r\n        ");
            // Prikaz tᵢ-vrstice — chip-row Prikaži/Skrij.
            __builder3.OpenElement(955, "div");
            // Show and hide chips call SetShowTi with true or false; exactly one of them carries
            // the active class, depending on _showTi.
            __builder3.AddAttribute(956, "class", "sdd-nastavitve-section mma-settings-group");
            __builder3.OpenElement(957, "div");
            __builder3.AddAttribute(958, "class", "mma-eyebrow");
            __builder3.AddContent(959, Loc["z2.tiRowPre"]);
            __builder3.AddContent(960, " ");
            // The t with subscript i is fixed markup with text-transform turned off so the eyebrow
            // style does not change its case; the words around it come from z2.tiRowPre and
            // z2.tiRowPost.
            __builder3.AddMarkupContent(961, "<span style=\"text-transform:none\">t<sub>i</sub></span> ");
            __builder3.AddContent(962, Loc["z2.tiRowPost"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(963, "\r\n            ");
            __builder3.OpenElement(964, "div");
            __builder3.AddAttribute(965, "class", "mma-chip-row");
            __builder3.AddAttribute(966, "role", "group");
            __builder3.AddAttribute(967, "aria-label", Loc["z2.tiRowShow"]);
            __builder3.OpenElement(968, "button");
            __builder3.AddAttribute(969, "class", "mma-chip " + (_showTi ? "active" : ""));
            __builder3.AddAttribute(970, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetShowTi(true)));
            __builder3.AddContent(971, Loc["z2.show"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(972, "\r\n                ");
            __builder3.OpenElement(973, "button");
            __builder3.AddAttribute(974, "class", "mma-chip " + (!_showTi ? "active" : ""));
            __builder3.AddAttribute(975, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetShowTi(false)));
            __builder3.AddContent(976, Loc["z2.hide"]);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(977, "\r\n\r\n        ");
            // ε ciljni interval — mmax input (type=number).
            __builder3.OpenElement(978, "div");
            // Two number inputs: the upper one sets the default section target through
            // SetTargetEps, the lower one sets the study target through SetStudyTargetEps. Both
            // use step 0.5 and minimum 0.1 in the browser.
            __builder3.AddAttribute(979, "class", "sdd-nastavitve-section mma-settings-group");
            __builder3.OpenElement(980, "div");
            __builder3.AddAttribute(981, "class", "mma-eyebrow");
            __builder3.AddContent(982, Loc["z2.targetInterval"]);
            __builder3.AddContent(983, " ");
            __builder3.AddMarkupContent(984, "<span style=\"text-transform:none\">&#949;</span> (%)");
            __builder3.CloseElement();
            __builder3.AddMarkupContent(985, "\r\n            ");
            __builder3.OpenElement(986, "div");
            __builder3.AddAttribute(987, "class", "mma-input-row");
            __builder3.OpenElement(988, "input");
            __builder3.AddAttribute(989, "type", "number");
            __builder3.AddAttribute(990, "step", "0.5");
            __builder3.AddAttribute(991, "min", "0.1");
            __builder3.AddAttribute(992, "class", "mma-input");
            __builder3.AddAttribute(993, "style", "max-width:7rem");
            // The value is written with the invariant culture and the "0.##" pattern, because an
            // HTML number input expects a dot as the decimal separator: 2.5 becomes "2.5", 2.0
            // becomes "2" and 1.234 becomes "1.23". Text with a comma separator would not be a
            // valid number for the input.
            __builder3.AddAttribute(994, "value", _targetEps.ToString("0.##", CultureInfo.InvariantCulture));
            // The handler runs on the change event, which the browser fires when the value is
            // committed, not on each keystroke. e.Value can be null, hence ?.ToString(), so
            // SetTargetEps gets the raw string or null. The value attribute here is one-way rather
            // than a bind.
            __builder3.AddAttribute(995, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SetTargetEps(e.Value?.ToString())));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(996, "\r\n                ");
            __builder3.OpenElement(997, "span");
            __builder3.AddAttribute(998, "style", "margin-left:0.5rem;color:var(--ink-mut,#666);font-size:0.85rem");
            __builder3.AddContent(999, Loc["z2.defEpsSection"]);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(1000, "\r\n            ");
            __builder3.OpenElement(1001, "div");
            __builder3.AddAttribute(1002, "class", "mma-input-row");
            __builder3.AddAttribute(1003, "style", "margin-top:0.4rem");
            __builder3.OpenElement(1004, "input");
            __builder3.AddAttribute(1005, "type", "number");
            __builder3.AddAttribute(1006, "step", "0.5");
            __builder3.AddAttribute(1007, "min", "0.1");
            __builder3.AddAttribute(1008, "class", "mma-input");
            __builder3.AddAttribute(1009, "style", "max-width:7rem");
            // Same formatting and event handling as the section input above, applied to
            // _studyTargetEps and SetStudyTargetEps.
            __builder3.AddAttribute(1010, "value", _studyTargetEps.ToString("0.##", CultureInfo.InvariantCulture));
            __builder3.AddAttribute(1011, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SetStudyTargetEps(e.Value?.ToString())));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(1012, "\r\n                ");
            __builder3.OpenElement(1013, "span");
            __builder3.AddAttribute(1014, "style", "margin-left:0.5rem;color:var(--ink-mut,#666);font-size:0.85rem");
            __builder3.AddContent(1015, Loc["z2.epsStudy"]);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(1016, "\r\n\r\n        ");
            // Enota rezultatov — chip-row (mmax vzorec).
            __builder3.OpenElement(1017, "div");
            // A second set of unit chips driving the same _gridUnit through SetGridUnit as the
            // results tab; the parenthesised part of the heading is fixed markup.
            __builder3.AddAttribute(1018, "class", "sdd-nastavitve-section mma-settings-group");
            __builder3.OpenElement(1019, "div");
            __builder3.AddAttribute(1020, "class", "mma-eyebrow");
            __builder3.AddContent(1021, Loc["z2.resultUnit"]);
            __builder3.AddContent(1022, " ");
            __builder3.AddMarkupContent(1023, "<span style=\"text-transform:none\">(t, &#8721;tg)</span>");
            __builder3.CloseElement();
            __builder3.AddMarkupContent(1024, "\r\n            ");
            __builder3.OpenElement(1025, "div");
            __builder3.AddAttribute(1026, "class", "mma-chip-row");
            __builder3.AddAttribute(1027, "role", "group");
            __builder3.AddAttribute(1028, "aria-label", Loc["z2.resultUnit"]);
            foreach (var u in _units)
            {
                var unit = u;
                __builder3.OpenElement(1029, "button");
                __builder3.AddAttribute(1030, "class", "mma-chip " + (_gridUnit == unit ? "active" : ""));
                __builder3.AddAttribute(1031, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetGridUnit(unit)));
                __builder3.AddContent(1032, UnitLabel(unit));
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            __builder3.CloseElement();
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(1033, "\r\n\r\n        \r\n        ");
        __builder2.OpenComponent<DevExpress.Blazor.DxTabPage>(1034);
        __builder2.AddComponentParameter(1035, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["media.gallery"]));
        __builder2.AddAttribute(1036, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
        {
            // The gallery tab shows MediaGallery for this analysis with the Z2 media method, the
            // same Method and AnalysisId the per-segment MediaButton uses, but without a segment
            // anchor.
            __builder3.OpenComponent<MediaGallery>(1037);
            __builder3.AddComponentParameter(1038, "Method", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MediaMethod>(MediaMethod.Z2));
            __builder3.AddComponentParameter(1039, "AnalysisId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Id));
            __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
    }
}
