/*
 * Builds the whole Z2 analysis view by hand with RenderTreeBuilder. It renders a header,
 * confirmation modals, a resume prompt, a tab strip with seven pages and a hidden print sheet laid
 * out as a paper form. Each tab renderer reads component state (_analysis, _segments, the result
 * lists and view switches such as _flowView or _bySection). Chips and buttons are wired through
 * ClickCallback, so a click changes a field and the component then renders again. Small static
 * helpers emit repeated fragments from a base sequence number plus fixed offsets, so callers
 * advance their numbers by each helper's width. OpenChipRow leaves its div open for the caller to
 * close.
 */
using System.Globalization;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Categories;
using Soltelix.Core.Media;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Components
{
    public partial class Z2AnalysisView : ComponentBase, IDisposable
    {
        /// <summary>
        /// Overrides the generated tree. The not-found branch uses sequence numbers 0–3 and the
        /// full view starts at 4. Because the two layouts never share numbers, the diff cannot pair
        /// frames from one with frames from the other when _analysis changes between null and set.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Without an analysis only a localized message is rendered and the method returns, so
            // every later step may treat _analysis as set.
            if (_analysis == null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "mma-container");
                builder.OpenElement(2, "p");
                builder.AddContent(3, Loc["z2.notFound"]);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sdd-shell");

            // Header row: back button, analysis name and a media button scoped to this analysis
            // through MediaMethod.Z2 and Id.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", "display:flex;align-items:center;gap:0.75rem;margin-bottom:0.75rem");
            builder.OpenComponent<BackButton>(8);
            builder.AddComponentParameter(9, "Label", Loc["z2.back"]);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create(this, OnBack));
            builder.CloseComponent();
            builder.OpenElement(11, "h2");
            builder.AddAttribute(12, "style", "margin:0;font-size:1.15rem;font-weight:600");
            builder.AddContent(13, _analysis.Name);
            builder.CloseElement();
            builder.OpenComponent<MediaButton>(14);
            builder.AddComponentParameter(15, "Method", MediaMethod.Z2);
            builder.AddComponentParameter(16, "AnalysisId", Id);
            builder.CloseComponent();
            builder.CloseElement();

            // Back confirmation modal driven by _showBackPrompt: No only clears the flag and Yes
            // runs ConfirmBack. The modal is wrapped in a region at 17, so its inner numbering
            // cannot clash with the numbers used here.
            if (_showBackPrompt)
            {
                AddModal(builder, 17, Loc["z2.recActiveTitle"], Loc["z2.recActiveText"],
                         Loc["z2.no"], ClickCallback(() => _showBackPrompt = false),
                         Loc["z2.yes"], ClickCallback(ConfirmBack));
            }

            // Shown only while the session holds a pending resume offer; the prompt gets the offer
            // plus callbacks to resume recording or to finish the interrupted one.
            var resumeOffer = _session.PendingResume;
            if (resumeOffer != null)
            {
                builder.OpenComponent<Z2ResumePrompt>(18);
                builder.AddComponentParameter(19, "Offer", resumeOffer);
                builder.AddComponentParameter(20, "OnResume", EventCallback.Factory.Create(this, OnResumeRecording));
                builder.AddComponentParameter(21, "OnFinish", EventCallback.Factory.Create(this, OnFinishInterrupted));
                builder.CloseComponent();
            }

            // RenderMode AllTabs renders every tab page's content, not only the active one, so
            // each tab renderer below runs on every render of this view.
            builder.OpenComponent<DxTabs>(22);
            builder.AddComponentParameter(23, "RenderMode", TabsRenderMode.AllTabs);
            builder.AddComponentParameter(24, "CssClass", "sdd-dxtabs");
            // Manual two-way binding: the tabs read _activeTabIndex and the change callback writes
            // the new index back, which also re-renders this component.
            builder.AddComponentParameter(25, "ActiveTabIndex", _activeTabIndex);
            builder.AddComponentParameter(26, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, index => _activeTabIndex = index));
            // RenderTabPages supplies the pages as ChildContent; DxTabs invokes it when it renders
            // its children.
            builder.AddAttribute(27, "ChildContent", new RenderFragment(RenderTabPages));
            builder.CloseComponent();

            // A section delete waits for confirmation while _pendingDeleteId has a value. With
            // data and, say, 3 parameter values the text reports that count; with data but no
            // parameter values it is a generic data warning; without data it is a plain question.
            if (_pendingDeleteId.HasValue)
            {
                AddModal(builder, 28, Loc["z2.deleteSectionTitle"],
                         _pendingDeleteHasData
                             ? _pendingDeleteParamValues > 0
                                 ? Loc.F("z2.deleteSectionParamsText", _pendingDeleteParamValues)
                                 : Loc["z2.deleteSectionData"]
                             : Loc["z2.deleteSectionAsk"],
                         Loc["z2.cancel"], ClickCallback(CancelDeleteSection),
                         Loc["z2.delete"], ClickCallback(ConfirmDeleteSection));
            }

            // The print sheet is emitted only when at least one section exists. Its own region
            // lets its sequence numbers start again at 0.
            if (_analysis.Sections.Count > 0)
            {
                builder.OpenRegion(29);
                RenderPrintSheet(builder);
                builder.CloseRegion();
            }

            // Closes the sdd-shell container opened at the top of the full view.
            builder.CloseElement();
        }

        /// <summary>
        /// Each AddTabPage call uses three sequence numbers (component, Text, ChildContent), hence
        /// the step of 3. The call order is the tab order, so index 0 is recording and index 6 the
        /// gallery.
        /// </summary>
        private void RenderTabPages(RenderTreeBuilder builder)
        {
            AddTabPage(builder, 0, Loc["z2.tabRecording"], RenderRecordingTab);
            AddTabPage(builder, 3, Loc["z2.tabFlow"], RenderFlowTab);
            AddTabPage(builder, 6, Loc["z2.tabInterruptions"], RenderInterruptionsTab);
            AddTabPage(builder, 9, Loc["z2.tabResults"], RenderResultsTab);
            AddTabPage(builder, 12, Loc["z2.tabSections"], RenderSectionsTab);
            AddTabPage(builder, 15, Loc["z2.tabSettings"], RenderSettingsTab);
            // The gallery page is an inline fragment with its own builder, so its numbering starts
            // at 0 independent of the tab sequence.
            AddTabPage(builder, 18, Loc["media.gallery"], gallery =>
            {
                gallery.OpenComponent<MediaGallery>(0);
                gallery.AddComponentParameter(1, "Method", MediaMethod.Z2);
                gallery.AddComponentParameter(2, "AnalysisId", Id);
                gallery.CloseComponent();
            });
        }

        /// <summary>
        /// Flow tab: a view switch (timeline or sequence), the matching chart with a legend, and a
        /// grid of all measured segments. The chart controls only set view fields, so the SVG
        /// builders called here read them on the next render.
        /// </summary>
        private void RenderFlowTab(RenderTreeBuilder builder)
        {
            // With no segments only the hint is shown, and none of the charts, legends or the grid
            // are built.
            if (_segments.Count == 0)
            {
                AddEmptyHint(builder, 0, Loc["z2.noSegments"]);
                return;
            }

            // Opens the view-switch row. It stays open over both chips and the optional zoom
            // controls and is closed after them, so the zoom controls sit inside the same row.
            OpenChipRow(builder, 3, Loc["z2.view"], "margin-bottom:0.75rem", "mma-chip-row z2-flow-switch");
            AddChip(builder, 8, _flowView == "timeline", Loc["z2.timeline"], ClickCallback(() => _flowView = "timeline"));
            AddChip(builder, 12, _flowView == "flow", Loc["z2.sequence"], ClickCallback(() => _flowView = "flow"));
            // Zoom and copy controls exist only for the sequence (automaton) view.
            if (_flowView == "flow")
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "z2-auto-controls");
                // Zoom out divides by 1.25 with a floor of 0.5: 1 → 0.8 → 0.64 → 0.512, and the
                // next step (0.4096) is clamped to 0.5. AddButton takes seven sequence numbers,
                // hence the steps 18, 25, 32, 39.
                AddButton(builder, 18, "mma-btn", Loc["z2.zoomOut"], "−", ClickCallback(() => _autoZoom = Math.Max(_autoZoom / 1.25, 0.5)));
                AddButton(builder, 25, "mma-btn", Loc["z2.reset"], "100%", ClickCallback(() => _autoZoom = 1d));
                // Zoom in multiplies by 1.25 with a ceiling of 4: 1 → 1.25 → 1.5625 → … → 3.81,
                // and the next step (4.77) is clamped to 4. Reset always returns to exactly 1.
                AddButton(builder, 32, "mma-btn", Loc["z2.zoomIn"], "+", ClickCallback(() => _autoZoom = Math.Min(_autoZoom * 1.25, 4d)));
                AddButton(builder, 39, "mma-btn", null, Loc["z2.copyImg"], ClickCallback(() => CopyChart("z2autochart")));
                builder.CloseElement();
            }
            // Closes the chip row opened above together with any zoom controls inside it.
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "z2-flow-graph");
            // Timeline view: axis switches, the Gantt SVG and a legend of section colours.
            if (_flowView == "timeline")
            {
                // Y picks the grouping and X the horizontal scale. The values are plain strings
                // compared literally, so a value set elsewhere that differs from these literals
                // leaves no chip active.
                OpenChipRow(builder, 48, Loc["z2.axes"], null, "mma-chip-row z2-gantt-axes");
                builder.AddMarkupContent(53, "<span class=\"z2-axis-cap\">Y:</span>");
                AddChip(builder, 54, _ganttY == "cikel", Loc["z2.cycle"], ClickCallback(() => _ganttY = "cikel"));
                AddChip(builder, 58, _ganttY == "odsek", Loc["z2.section"], ClickCallback(() => _ganttY = "odsek"));
                builder.AddMarkupContent(62, "<span class=\"z2-axis-cap\">X:</span>");
                AddChip(builder, 63, _ganttX == "cas", Loc["z2.time"], ClickCallback(() => _ganttX = "cas"));
                AddChip(builder, 67, _ganttX == "seq", Loc["z2.sequence"], ClickCallback(() => _ganttX = "seq"));
                AddButton(builder, 71, "mma-btn z2-copy-btn", null, Loc["z2.copyImg"], ClickCallback(() => CopyChart("z2ganttchart")));
                builder.CloseElement();
                builder.AddContent(78, GanttSvg());
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "z2-legend");
                // Legend lists sections by Order. Each swatch colour comes from SectionColor keyed
                // by section id, so a section keeps its colour when it is reordered.
                foreach (var section in _analysis!.Sections.OrderBy(x => x.Order))
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "z2-legend-item");
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, "class", "z2-legend-sw");
                    builder.AddAttribute(85, "style", "background:" + SectionColor(section.Id));
                    builder.CloseElement();
                    builder.AddContent(86, section.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_flowView == "flow")
            {
                // Sequence view: the automaton SVG wrapped in a container, followed by a numbered
                // legend.
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "z2-auto-wrap");
                builder.AddContent(89, AutomatonSvg());
                builder.CloseElement();
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "z2-legend");
                // This legend prefixes each name with a 1-based number, Order + 1, so Order 0
                // shows as 1. The non-breaking space keeps number and name together.
                foreach (var section in _analysis!.Sections.OrderBy(x => x.Order))
                {
                    builder.OpenElement(92, "span");
                    builder.AddAttribute(93, "class", "z2-legend-item");
                    builder.OpenElement(94, "span");
                    builder.AddAttribute(95, "class", "z2-legend-sw");
                    builder.AddAttribute(96, "style", "background:" + SectionColor(section.Id));
                    builder.CloseElement();
                    builder.OpenElement(97, "strong");
                    builder.AddContent(98, section.Order + 1);
                    builder.CloseElement();
                    builder.AddContent(99, "\u00A0");
                    builder.AddContent(100, section.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Closes the graph container. If _flowView holds neither value, the container stays
            // empty while the grid below still renders.
            builder.CloseElement();

            // Data columns bind by FieldName to Z2SegmentRow properties. The last column is a
            // narrow, unsortable cell with a small media button anchored to that measurement's row
            // id.
            RenderFragment columns = grid =>
            {
                AddDataColumn(grid, 0, "Ord", Loc["z2.colOrd"], "80");
                AddMinWidthColumn(grid, 5, "Section", Loc["z2.section"], PwName);
                AddDataColumn(grid, 10, "Cycle", Loc["z2.cycle"], "80");
                AddDataColumn(grid, 15, "FHm", "F (HM)", "90");
                AddDataColumn(grid, 20, "TiHm", "ti (HM)", "90");
                AddDataColumn(grid, 25, "L", "L", "70");
                AddDataColumn(grid, 30, "M", "M", "70");
                grid.OpenComponent<DxGridDataColumn>(35);
                grid.AddComponentParameter(36, "Caption", "");
                grid.AddComponentParameter(37, "Width", "48");
                grid.AddComponentParameter(38, "AllowSort", false);
                grid.AddAttribute(39, "CellDisplayTemplate", CellTemplate<Z2SegmentRow>((cell, row) =>
                {
                    cell.OpenComponent<MediaButton>(0);
                    cell.AddComponentParameter(1, "Method", MediaMethod.Z2);
                    cell.AddComponentParameter(2, "AnalysisId", Id);
                    cell.AddComponentParameter(3, "Small", true);
                    cell.AddComponentParameter(4, "AnchorKind", MediaAnchorKind.Z2Measurement);
                    cell.AddComponentParameter(5, "AnchorId", row.Id);
                    cell.CloseComponent();
                }));
                grid.CloseComponent();
            };
            // Segment grid showing every row without paging; CustomizeElement hands each rendered
            // grid element to OnSegmentRow.
            builder.OpenComponent<DxGrid>(101);
            builder.AddComponentParameter(102, "Data", _segments);
            builder.AddComponentParameter(103, "ShowAllRows", true);
            builder.AddComponentParameter(104, "CustomizeElement", new Action<GridCustomizeElementEventArgs>(OnSegmentRow));
            builder.AddAttribute(105, "Columns", columns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Interruptions tab: a hint when the list is empty, otherwise a grid of start, end,
        /// duration, description, a counted toggle and a delete action.
        /// </summary>
        private void RenderInterruptionsTab(RenderTreeBuilder builder)
        {
            if (_analysis!.Interruptions.Count == 0)
            {
                AddEmptyHint(builder, 0, Loc["z2.noInterruptions"]);
                return;
            }

            RenderFragment columns = grid =>
            {
                // Start, end and duration are second counts formatted with the Hm unit and shown
                // in a monospaced span.
                AddTemplateColumn(grid, 0, Loc["z2.colStartHm"], "120",
                    CellTemplate<Z2Interruption>((cell, i) => AddMono(cell, 0, Z2Time.Format(i.StartSeconds, Z2TimeUnit.Hm))));
                AddTemplateColumn(grid, 5, Loc["z2.colEndHm"], "110",
                    CellTemplate<Z2Interruption>((cell, i) => AddMono(cell, 0, Z2Time.Format(i.StopSeconds, Z2TimeUnit.Hm))));
                AddTemplateColumn(grid, 10, Loc["z2.colDuration"], "100",
                    CellTemplate<Z2Interruption>((cell, i) => AddMono(cell, 0, Z2Time.Format(i.DurationSeconds, Z2TimeUnit.Hm))));
                AddMinWidthColumn(grid, 15, "Description", Loc["z2.colDesc"], PwName);
                // The counted column names the Counted field but draws its cells through
                // InterruptionCountedCell. The action column has no caption and no field.
                AddTemplateColumn(grid, 20, Loc["z2.colCounted"], "70", InterruptionCountedCell, "Counted");
                AddTemplateColumn(grid, 25, "", "46", InterruptionActionsCell);
            };
            // Grid data is the analysis's own interruption list, so a toggle or delete shows up
            // here on the next render.
            builder.OpenComponent<DxGrid>(3);
            builder.AddComponentParameter(4, "Data", _analysis.Interruptions);
            builder.AddComponentParameter(5, "ShowAllRows", true);
            builder.AddAttribute(6, "Columns", columns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Results tab: a control bar (result kind and unit), then a section or category table, a
        /// chart block, and for a selected section its dispersion chart.
        /// </summary>
        private void RenderResultsTab(RenderTreeBuilder builder)
        {
            // The control bar holds two chip rows, each closed right after its chips.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sdd-rezultati-controls");
            builder.AddAttribute(2, "style", "margin-bottom:0.75rem;display:flex;gap:1rem;flex-wrap:wrap");
            OpenChipRow(builder, 3, Loc["z2.resultKind"]);
            // Switching result kind calls Refresh(false) right after setting _bySection, so the
            // result lists are rebuilt before the render that follows the click.
            AddChip(builder, 8, _bySection, Loc["z2.bySection"], ClickCallback(() => { _bySection = true; Refresh(false); }));
            AddChip(builder, 12, !_bySection, Loc["z2.byCategory"], ClickCallback(() => { _bySection = false; Refresh(false); }));
            builder.CloseElement();
            OpenChipRow(builder, 16, Loc["z2.unit"]);
            // One chip per unit, all on sequence 21, as usual for a list. The foreach variable is
            // fresh on each pass, so each lambda captures its own unit.
            foreach (var unit in _units)
                AddChip(builder, 21, _gridUnit == unit, UnitLabel(unit), ClickCallback(() => SetGridUnit(unit)));
            builder.CloseElement();
            // Closes the sdd-rezultati-controls bar.
            builder.CloseElement();

            if (_bySection)
            {
                if (_sectionResults.Count == 0)
                {
                    AddEmptyHint(builder, 25, Loc["z2.noDataSections"]);
                }
                else
                {
                    // The ordinal column carries SortIndex 0, so the grid starts sorted by section
                    // ordinal.
                    RenderFragment columns = grid =>
                    {
                        grid.OpenComponent<DxGridDataColumn>(0);
                        grid.AddComponentParameter(1, "FieldName", "Ordinal");
                        grid.AddComponentParameter(2, "Caption", Loc["z2.colNoDot"]);
                        grid.AddComponentParameter(3, "Width", "60");
                        grid.AddComponentParameter(4, "SortIndex", 0);
                        grid.CloseComponent();
                        AddMinWidthColumn(grid, 5, "Name", Loc["z2.section"], PwName);
                        AddDataColumn(grid, 10, "MeasurementCount", Loc["z2.colMeasurements"], "80");
                        // Average rating rounds up to a whole number: 97.2 becomes "98" and 100.0
                        // stays "100".
                        AddTemplateColumn(grid, 15, Loc["z2.colAvgL"], "90",
                            CellTemplate<Z2SectionResult>((cell, r) => cell.AddContent(0, Math.Ceiling(r.AvgPerformance).ToString("0"))));
                        // Headers include the current grid unit label; values go through Fdec,
                        // which uses the chosen decimals.
                        AddTemplateColumn(grid, 20, Loc.F("z2.colAvgTiUnit", UnitLabel(_gridUnit)), "120",
                            CellTemplate<Z2SectionResult>((cell, r) => AddMono(cell, 0, Fdec(r.AvgTimePerUnitSeconds))));
                        AddTemplateColumn(grid, 25, Loc.F("z2.colNormalUnit", UnitLabel(_gridUnit)), "120",
                            CellTemplate<Z2SectionResult>((cell, r) => AddMono(cell, 0, Fdec(r.NormalTimePerUnitSeconds))));
                        // The total comes from _tiTotals by section id. A section with no entry
                        // gets the default value rather than throwing.
                        AddTemplateColumn(grid, 30, Loc.F("z2.colTotalUnit", UnitLabel(_gridUnit)), "120",
                            CellTemplate<Z2SectionResult>((cell, r) => AddMono(cell, 0, Fdec(_tiTotals.GetValueOrDefault(r.SectionId)))));
                        // Epsilon is stored as a fraction and shown with one decimal: 0.0437
                        // becomes "4.4%".
                        AddTemplateColumn(grid, 35, "ε %", "80",
                            CellTemplate<Z2SectionResult>((cell, r) => cell.AddContent(0, (r.Epsilon * 100d).ToString("F1") + "%")));
                    };
                    // Single selection by row click. The choice reaches OnResultRowSelected and
                    // comes back as _selectedResultItem, which also controls the dispersion chart
                    // further down.
                    builder.OpenComponent<DxGrid>(28);
                    builder.AddComponentParameter(29, "Data", _sectionResults);
                    builder.AddComponentParameter(30, "ShowAllRows", true);
                    builder.AddComponentParameter(31, "SelectionMode", GridSelectionMode.Single);
                    builder.AddComponentParameter(32, "AllowSelectRowByClick", true);
                    builder.AddComponentParameter(33, "SelectedDataItem", _selectedResultItem);
                    builder.AddComponentParameter(34, "SelectedDataItemChanged", EventCallback.Factory.Create<object>(this, OnResultRowSelected));
                    builder.AddAttribute(35, "Columns", columns);
                    builder.CloseComponent();

                    // Summary line: cycle time in the grid unit, and overall epsilon with a status
                    // dot whose class StudyEpsDotCss picks.
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "style", "margin-top:0.75rem;display:flex;gap:2rem;font-size:0.9rem");
                    builder.OpenElement(38, "span");
                    builder.OpenElement(39, "strong");
                    builder.AddContent(40, Loc.F("z2.cycleTimeUnit", UnitLabel(_gridUnit)));
                    builder.CloseElement();
                    builder.AddContent(41, " ");
                    // AddMono uses three numbers (42–44), so the next element starts at 45.
                    AddMono(builder, 42, Fdec(_cycleTimeSeconds));
                    builder.CloseElement();
                    builder.OpenElement(45, "span");
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "z2-eps-dot " + StudyEpsDotCss());
                    builder.AddAttribute(48, "title", Loc["z2.studyEpsTitle"]);
                    builder.CloseElement();
                    builder.OpenElement(49, "strong");
                    builder.AddContent(50, Loc["z2.overallEps"]);
                    builder.CloseElement();
                    builder.AddContent(51, " ");
                    builder.AddContent(52, (_overallEpsilon * 100d).ToString("F1"));
                    builder.AddContent(53, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Dimension chips: choosing one sets _selectedDim and refreshes, so
                // _categoryResults is rebuilt for that dimension.
                OpenChipRow(builder, 54, Loc["z2.catDim"], "margin-bottom:0.75rem");
                foreach (var dimension in _availableDims)
                    AddChip(builder, 59, _selectedDim == dimension, dimension.ToString(), ClickCallback(() => { _selectedDim = dimension; Refresh(false); }));
                builder.CloseElement();
                if (_categoryResults.Count == 0)
                {
                    AddEmptyHint(builder, 63, Loc["z2.noDataDim"]);
                }
                else
                {
                    RenderFragment columns = grid =>
                    {
                        AddDataColumn(grid, 0, "Code", Loc["z2.colCode"], "100");
                        AddMinWidthColumn(grid, 5, "Name", Loc["z2.colName"], PwName);
                        // Category time uses the grid unit. Share is a fraction times 100 with one
                        // decimal, so 0.25 shows as "25.0%".
                        AddTemplateColumn(grid, 10, Loc.F("z2.colTimeUnit", UnitLabel(_gridUnit)), "100",
                            CellTemplate<Z2CategoryResult>((cell, c) => AddMono(cell, 0, Fdec(c.TotalSeconds))));
                        AddTemplateColumn(grid, 15, Loc["z2.share"], "90",
                            CellTemplate<Z2CategoryResult>((cell, c) => cell.AddContent(0, (c.TimeFraction * 100d).ToString("F1") + "%")));
                        AddDataColumn(grid, 20, "Count", Loc["z2.colNoDot"], "60");
                    };
                    builder.OpenComponent<DxGrid>(66);
                    builder.AddComponentParameter(67, "Data", _categoryResults);
                    builder.AddComponentParameter(68, "ShowAllRows", true);
                    builder.AddAttribute(69, "Columns", columns);
                    builder.CloseComponent();
                }
            }

            // The chart block appears only when the current mode has rows, the same test that
            // decides between the table and the empty hint above.
            if (_bySection ? _sectionResults.Count > 0 : _categoryResults.Count > 0)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "z2-rez-chart");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "z2-rez-chart-head");
                AddEyebrow(builder, 74, Loc["z2.chart"]);
                // The metric chips depend on the mode. They and the chart-type chips only set
                // fields without calling Refresh, so RezultatiChartSvg reads them on the render
                // the click triggers.
                if (_bySection)
                {
                    OpenChipRow(builder, 78, Loc["z2.metric"], "gap:0.3rem");
                    AddChip(builder, 83, _secMetric == "avg", Loc["z2.avgTiPerUnit"], ClickCallback(() => _secMetric = "avg"));
                    AddChip(builder, 87, _secMetric == "normal", Loc["z2.normalTimeT"], ClickCallback(() => _secMetric = "normal"));
                    AddChip(builder, 91, _secMetric == "total", Loc["z2.totalTime"], ClickCallback(() => _secMetric = "total"));
                    builder.CloseElement();
                }
                else
                {
                    OpenChipRow(builder, 95, Loc["z2.metric"], "gap:0.3rem");
                    AddChip(builder, 100, _catMetric == "cas", Loc["z2.time"], ClickCallback(() => _catMetric = "cas"));
                    AddChip(builder, 104, _catMetric == "pct", Loc["z2.share"], ClickCallback(() => _catMetric = "pct"));
                    builder.CloseElement();
                }
                OpenChipRow(builder, 108, Loc["z2.chartType"], "gap:0.3rem");
                AddChip(builder, 113, _chartType == "bar", Loc["z2.bars"], ClickCallback(() => _chartType = "bar"));
                AddChip(builder, 117, _chartType == "pie", Loc["z2.pie"], ClickCallback(() => _chartType = "pie"));
                builder.CloseElement();
                // Copy button sending the chart key "z2rezchart" to CopyChart. AddButton uses
                // seven numbers (121–127), so content follows at 128.
                AddButton(builder, 121, "mma-btn z2-copy-btn", null, Loc["z2.copyImg"], ClickCallback(() => CopyChart("z2rezchart")));
                builder.CloseElement();
                builder.AddContent(128, RezultatiChartSvg());
                builder.CloseElement();

                // The dispersion chart appears only in section mode with a selected row and is
                // drawn for that row's SectionId.
                if (_bySection && _selectedResultItem != null)
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "z2-rez-chart");
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "z2-rez-chart-head");
                    AddEyebrow(builder, 133, Loc.F("z2.dispersionOf", _selectedResultItem.Name));
                    AddButton(builder, 137, "mma-btn z2-copy-btn", null, Loc["z2.copyImg"], ClickCallback(() => CopyChart("z2dispchart")));
                    builder.CloseElement();
                    builder.AddContent(144, DispersionSvg(_selectedResultItem.SectionId));
                    builder.CloseElement();
                }
            }
        }

        /// <summary>
        /// Sections tab: an editable grid of sections with per-row commands. Edits open a form that
        /// writes into the grid's edit model.
        /// </summary>
        private void RenderSectionsTab(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sdd-nastavitve-section");
            AddEyebrow(builder, 2, Loc["z2.sectionsTags"], "margin-bottom:0.5rem");
            if (_analysis!.Sections.Count == 0)
            {
                AddEmptyHint(builder, 6, Loc["z2.noSectionsAdd"]);
            }
            else
            {
                // Command cell: the row item is cast to Z2Section. Edit opens the grid's edit form
                // for that visible index through the reference captured when the grid rendered,
                // which is set before any row button can be clicked.
                RenderFragment<GridCommandColumnCellDisplayTemplateContext> commands = context => cell =>
                {
                    var section = (Z2Section)context.DataItem;
                    AddButton(cell, 0, "mma-btn", Loc["z2.edit"], "✎",
                              ClickCallback(() => _odsekiGrid.StartEditRowAsync(context.VisibleIndex)), "padding:2px 6px");
                    AddButton(cell, 7, "mma-btn", Loc["z2.deleteSection"], "🗑",
                              ClickCallback(() => DeleteSectionClicked(section.Id)), "padding:2px 6px");
                    AddButton(cell, 14, "mma-btn", Loc["z2.copySection"], "⧉",
                              ClickCallback(() => CopySection(section.Id)), "padding:2px 6px");
                    // Move buttons are disabled at the ends. With Orders 0–3 for four sections,
                    // the row at 0 cannot move up and the row at 3 (Count − 1) cannot move down.
                    AddButton(cell, 21, "mma-btn", null, "↑",
                              ClickCallback(() => MoveSection(section.Id, -1)), "padding:2px 6px", section.Order == 0);
                    AddButton(cell, 28, "mma-btn", null, "↓",
                              ClickCallback(() => MoveSection(section.Id, 1)), "padding:2px 6px", section.Order >= _analysis!.Sections.Count - 1);
                };
                // A command column carrying the template above, then name, measurement point and
                // default quantity columns bound by field name.
                RenderFragment columns = grid =>
                {
                    grid.OpenComponent<DxGridCommandColumn>(0);
                    grid.AddComponentParameter(1, "Width", "170");
                    grid.AddAttribute(2, "CellDisplayTemplate", commands);
                    grid.CloseComponent();
                    AddMinWidthColumn(grid, 3, "Name", Loc["z2.colName"], 200);
                    AddMinWidthColumn(grid, 8, "MeasurementPoint", Loc["z2.measPoint"], 180);
                    AddDataColumn(grid, 13, "DefaultQuantity", "m", "90");
                };
                // The method group becomes the edit-form template; the grid calls it with the edit
                // context of the row being edited.
                RenderFragment<GridEditFormTemplateContext> editForm = SectionEditForm;

                // Rows come from Ordered(). The grid edits through an edit form, lets
                // OnCustomizeSectionEditModel prepare the model, and hands saving to
                // OnSectionEditSaving.
                builder.OpenComponent<DxGrid>(9);
                builder.AddComponentParameter(10, "Data", Ordered());
                builder.AddComponentParameter(11, "ShowAllRows", true);
                builder.AddComponentParameter(12, "EditMode", GridEditMode.EditForm);
                builder.AddComponentParameter(13, "CustomizeEditModel", EventCallback.Factory.Create<GridCustomizeEditModelEventArgs>(this, OnCustomizeSectionEditModel));
                builder.AddComponentParameter(14, "EditModelSaving", EventCallback.Factory.Create<GridEditModelSavingEventArgs>(this, OnSectionEditSaving));
                builder.AddAttribute(15, "Columns", columns);
                builder.AddAttribute(16, "EditFormTemplate", editForm);
                // Stores the grid instance in _odsekiGrid so the edit command can start row
                // editing.
                builder.AddComponentReferenceCapture(17, grid => _odsekiGrid = (DxGrid)grid);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Checkbox showing the interruption's Counted value as of this render. A change calls
        /// ToggleInterruptionCounted with the row id and the new value.
        /// </summary>
        private RenderFragment<GridDataColumnCellDisplayTemplateContext> InterruptionCountedCell =>
            CellTemplate<Z2Interruption>((cell, i) =>
            {
                cell.OpenComponent<DxCheckBox<bool>>(0);
                cell.AddComponentParameter(1, "Checked", i.Counted);
                cell.AddComponentParameter(2, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => ToggleInterruptionCounted(i.Id, v)));
                cell.CloseComponent();
            });

        /// <summary>
        /// A primary-style × button that deletes the interruption by id.
        /// </summary>
        private RenderFragment<GridDataColumnCellDisplayTemplateContext> InterruptionActionsCell =>
            CellTemplate<Z2Interruption>((cell, i) =>
            {
                cell.OpenComponent<DxButton>(0);
                cell.AddComponentParameter(1, "Text", "×");
                cell.AddComponentParameter(2, "RenderStyle", ButtonRenderStyle.Primary);
                cell.AddComponentParameter(3, "Click", ClickCallback(() => DeleteInterruption(i.Id)));
                cell.CloseComponent();
            });

        /// <summary>
        /// The edit model is cast to Z2Section, and each editor writes straight into it through its
        /// setter. Nothing is saved until the grid raises EditModelSaving. Parameter edits go to
        /// _editParams instead.
        /// </summary>
        private RenderFragment SectionEditForm(GridEditFormTemplateContext context) => form =>
        {
            var sec = (Z2Section)context.EditModel;
            form.OpenComponent<DxFormLayout>(0);
            form.AddAttribute(1, "ChildContent", (RenderFragment)(items =>
            {
                // AddFormItem uses four sequence numbers, hence the steps 0, 4, 8. Span 12 fills
                // the row of the 12-column layout, 4 takes a third and 3 a quarter.
                AddFormItem(items, 0, Loc["z2.colName"], 12, editor =>
                {
                    editor.OpenComponent<DxTextBox>(0);
                    editor.AddComponentParameter(1, "Text", sec.Name);
                    editor.AddComponentParameter(2, "TextChanged", EventCallback.Factory.Create<string>(this, v => sec.Name = v));
                    editor.CloseComponent();
                });
                AddFormItem(items, 4, Loc["z2.measPoint"], 12, editor =>
                {
                    editor.OpenComponent<DxTextBox>(0);
                    editor.AddComponentParameter(1, "Text", sec.MeasurementPoint);
                    editor.AddComponentParameter(2, "TextChanged", EventCallback.Factory.Create<string>(this, v => sec.MeasurementPoint = v));
                    editor.CloseComponent();
                });
                // Spin limits: quantity 0.01–9999 with the editor's default step, rating 70–130 in
                // steps of 5, and target epsilon 0.1–100 in steps of 0.5.
                AddFormItem(items, 8, Loc["z2.defQtyM"], 4, editor =>
                    AddSpinEdit(editor, sec.DefaultQuantity, 0.01, 9999d, null, v => sec.DefaultQuantity = v));
                AddFormItem(items, 12, Loc["z2.defL"], 4, editor =>
                    AddSpinEdit(editor, sec.DefaultRating, 70, 130, 5, v => sec.DefaultRating = v));
                AddFormItem(items, 16, Loc["z2.targetEpsPct"], 4, editor =>
                    AddSpinEdit(editor, sec.TargetEpsilon, 0.1, 100d, 0.5, v => sec.TargetEpsilon = v));
                // The parameter editor appears only when ParamsOn is set. It shows _editParams,
                // labels already taken, and for each parameter id the count of values recorded in
                // the analysis.
                if (ParamsOn)
                {
                    AddFormItem(items, 20, null, 12, editor =>
                    {
                        editor.OpenElement(0, "div");
                        editor.AddAttribute(1, "class", "z2-params-editor");
                        editor.OpenComponent<CyteMex.UI.Components.Z2.Z2ParametersEditor>(2);
                        editor.AddComponentParameter(3, "Title", Loc["z2.params.sectionTitle"]);
                        editor.AddComponentParameter(4, "Parameters", (IReadOnlyList<Z2Parameter>)_editParams);
                        editor.AddComponentParameter(5, "TakenLabels", LegacyLabels());
                        editor.AddComponentParameter(6, "ValueCount", new Func<Guid, int>(id => Z2Parameters.ValueCount(_analysis, id)));
                        // A new parameter gets a fresh id and is tied to the section being edited.
                        editor.AddComponentParameter(7, "OnAdd", EventCallback.Factory.Create<(string Name, string Symbol, string Unit, double Default)>(this,
                            p => _editParams.Add(new Z2Parameter { Id = Guid.NewGuid(), SectionId = sec.Id, Name = p.Name, Symbol = p.Symbol, Unit = p.Unit, Default = p.Default })));
                        // An update finds the parameter by id and copies all four fields. An id
                        // not in the list is ignored.
                        editor.AddComponentParameter(8, "OnUpdate", EventCallback.Factory.Create<(Guid Id, string Name, string Symbol, string Unit, double Default)>(this, p =>
                        {
                            var f = _editParams.FirstOrDefault(x => x.Id == p.Id);
                            if (f != null)
                            {
                                f.Name = p.Name;
                                f.Symbol = p.Symbol;
                                f.Unit = p.Unit;
                                f.Default = p.Default;
                            }
                        }));
                        // Removal drops every entry with that id, so it removes nothing if the id
                        // is gone.
                        editor.AddComponentParameter(9, "OnRemove", EventCallback.Factory.Create<Guid>(this, pid => _editParams.RemoveAll(x => x.Id == pid)));
                        editor.CloseComponent();
                        editor.CloseElement();
                    });
                }
                // One combo per available dimension, all on sequence 24 as a list. A choice stores
                // the category Id under that dimension in CategoryTags, and a null choice stores
                // null. The clear button is hidden and validation is off.
                foreach (var dim in _availableDims)
                {
                    AddFormItem(items, 24, dim.ToString(), 3, editor =>
                    {
                        editor.OpenComponent<DxComboBox<Category, Category>>(0);
                        editor.AddComponentParameter(1, "Data", _catalog.Values(dim));
                        editor.AddComponentParameter(2, "Value", GetSectionTagObject(sec, dim));
                        editor.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<Category>(this, c => sec.CategoryTags[dim] = c?.Id));
                        editor.AddComponentParameter(4, "TextFieldName", "Code");
                        editor.AddComponentParameter(5, "NullText", "—");
                        editor.AddComponentParameter(6, "ValidationEnabled", (bool?)false);
                        editor.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                        editor.CloseComponent();
                    });
                }
            }));
            form.CloseComponent();
        };

        /// <summary>
        /// Wraps an editor in a form-layout item using four sequence numbers. The editor is passed
        /// as a template that ignores its argument and always returns the same fragment. A null
        /// caption leaves the item uncaptioned.
        /// </summary>
        private static void AddFormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpanMd, RenderFragment editor)
        {
            builder.OpenComponent<DxFormLayoutItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
            builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpanMd);
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => editor));
            builder.CloseComponent();
        }

        /// <summary>
        /// Spin editor always numbered 0–5, so it must be the only content of its fragment.
        /// Increment is set only when given, otherwise the component keeps its own. Changes go to
        /// set through an EventCallback, which re-renders this component.
        /// </summary>
        private void AddSpinEdit<T>(RenderTreeBuilder builder, T value, T min, T max, T? increment, Action<T> set)
            where T : struct, IComparable<T>
        {
            builder.OpenComponent<DxSpinEdit<T>>(0);
            builder.AddComponentParameter(1, "MinValue", (T?)min);
            builder.AddComponentParameter(2, "MaxValue", (T?)max);
            if (increment != null)
                builder.AddComponentParameter(3, "Increment", increment);
            builder.AddComponentParameter(4, "Value", value);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<T>(this, set));
            builder.CloseComponent();
        }

        /// <summary>
        /// Settings tab: four groups (decimals, t_i row visibility, target epsilon inputs and
        /// result unit), each handled through its own setter.
        /// </summary>
        private void RenderSettingsTab(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sdd-nastavitve-section mma-settings-group");
            AddEyebrow(builder, 2, Loc["z2.decimalsTitle"]);
            OpenChipRow(builder, 6, Loc["z2.decimals"]);
            // Chips for 0 to 3 decimals, all on sequence 11.
            for (int i = 0; i <= 3; i++)
            {
                // The loop variable is copied because a for-loop variable is shared by all
                // iterations. Without the copy every lambda would see its final value of 4 and
                // call SetDecimals(4).
                int digits = i;
                AddChip(builder, 11, _decimals == digits, digits.ToString(), ClickCallback(() => SetDecimals(digits)));
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sdd-nastavitve-section mma-settings-group");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mma-eyebrow");
            builder.AddContent(19, Loc["z2.tiRowPre"]);
            builder.AddContent(20, " ");
            // Markup is used so the t with subscript i is not affected by the eyebrow's text
            // transform.
            builder.AddMarkupContent(21, "<span style=\"text-transform:none\">t<sub>i</sub></span> ");
            builder.AddContent(22, Loc["z2.tiRowPost"]);
            builder.CloseElement();
            OpenChipRow(builder, 23, Loc["z2.tiRowShow"]);
            AddChip(builder, 28, _showTi, Loc["z2.show"], ClickCallback(() => SetShowTi(true)));
            AddChip(builder, 32, !_showTi, Loc["z2.hide"], ClickCallback(() => SetShowTi(false)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "sdd-nastavitve-section mma-settings-group");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "mma-eyebrow");
            builder.AddContent(40, Loc["z2.targetInterval"]);
            builder.AddContent(41, " ");
            builder.AddMarkupContent(42, "<span style=\"text-transform:none\">&#949;</span> (%)");
            builder.CloseElement();
            // AddEpsInput uses fourteen sequence numbers: the section default takes 43–56 and the
            // study target 57–70.
            AddEpsInput(builder, 43, null, _targetEps, SetTargetEps, Loc["z2.defEpsSection"]);
            AddEpsInput(builder, 57, "margin-top:0.4rem", _studyTargetEps, SetStudyTargetEps, Loc["z2.epsStudy"]);
            builder.CloseElement();

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "sdd-nastavitve-section mma-settings-group");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "mma-eyebrow");
            builder.AddContent(75, Loc["z2.resultUnit"]);
            builder.AddContent(76, " ");
            builder.AddMarkupContent(77, "<span style=\"text-transform:none\">(t, &#8721;tg)</span>");
            builder.CloseElement();
            OpenChipRow(builder, 78, Loc["z2.resultUnit"]);
            // Same unit chips as the results tab; both call SetGridUnit, so the choice is shared
            // by grids, charts and the print sheet.
            foreach (var unit in _units)
                AddChip(builder, 83, _gridUnit == unit, UnitLabel(unit), ClickCallback(() => SetGridUnit(unit)));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Print sheet: one table per group of cycles. Each section takes a tbody with rows L, m,
        /// one row per parameter, an optional t_i row and F. A footer gives the total normal time.
        /// </summary>
        private void RenderPrintSheet(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "z2-print-sheet");
            // Hidden from assistive technology so the on-screen duplicate of the data is not
            // announced.
            builder.AddAttribute(2, "aria-hidden", "true");
            // When an export watermark is set it appears twice: as a coloured line at the top and
            // as the text of a watermark overlay.
            var watermark = Limits.ExportWatermark;
            if (watermark != null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style", "font-weight:600;color:#e8622c;margin-bottom:4px");
                builder.AddContent(5, watermark);
                builder.CloseElement();
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "z2-print-watermark");
                builder.OpenElement(8, "span");
                builder.AddContent(9, watermark);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The header takes two rows when t_i is shown; columns without a second-row cell span
            // both.
            int headerRows = _showTi ? 2 : 1;
            // Each cycle group from PrintCycleGroups becomes its own page. The width comes from
            // PrintTableWidth for that page's cycle count.
            foreach (var cycles in PrintCycleGroups())
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "z2-print-page");
                builder.OpenElement(12, "table");
                builder.AddAttribute(13, "class", "z2-form z2-form-app z2-print-table");
                builder.AddAttribute(14, "style", "table-layout:fixed;width:" + PrintTableWidth(cycles.Count) + "px");

                // Column widths: four fixed leading columns, one per cycle and three trailing, so
                // a page with 5 cycles has 12 columns.
                builder.OpenElement(15, "colgroup");
                AddPrintColumn(builder, 16, PwSt);
                AddPrintColumn(builder, 18, PwName);
                AddPrintColumn(builder, 20, PwKol);
                AddPrintColumn(builder, 22, PwZy);
                for (int i = 0; i < cycles.Count; i++)
                    AddPrintColumn(builder, 24, PwCyc);
                AddPrintColumn(builder, 26, PwSum);
                AddPrintColumn(builder, 28, PwAvg);
                AddPrintColumn(builder, 30, PwT);
                builder.CloseElement();

                builder.OpenElement(32, "thead");
                builder.OpenElement(33, "tr");
                AddSpannedCell(builder, 34, "th", headerRows, "z2-fz-st", Loc["z2.colNo"]);
                AddSpannedCell(builder, 38, "th", headerRows, "z2-fz-name", Loc["z2.colSectionMm"]);
                AddSpannedCell(builder, 42, "th", headerRows, "z2-fz-kol", Loc["z2.colQty"]);
                AddSpannedCell(builder, 46, "th", headerRows, "z2-fz-zy", "Zy");
                // Cycle headers use _formModel.Cycles indexed by the same cycle numbers that index
                // each row's CellsByCycle.
                foreach (var j in cycles)
                    AddSpannedCell(builder, 50, "th", headerRows, null, _formModel.Cycles[j]);
                // The sum and average headers occupy only the first header row. When t_i is shown,
                // the second row adds their t_i counterparts beneath them.
                builder.AddMarkupContent(54, "<th class=\"z2-fz-sum\">&#8721;L/n</th>");
                builder.AddMarkupContent(55, "<th class=\"z2-fz-avg\">Avg L</th>");
                builder.OpenElement(56, "th");
                builder.AddAttribute(57, "rowspan", headerRows);
                builder.AddAttribute(58, "class", "z2-fz-t");
                builder.AddMarkupContent(59, "t<br>");
                builder.OpenElement(60, "small");
                builder.AddAttribute(61, "class", "z2-unit");
                builder.AddContent(62, UnitLabel(_gridUnit));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                if (_showTi)
                {
                    builder.AddMarkupContent(63, "<tr><th class=\"z2-fz-sum\">&#8721;t<sub>i</sub>/n</th><th class=\"z2-fz-avg\">Avg t<sub>i</sub></th></tr>");
                }
                builder.CloseElement();

                // Rows per tbody are 3 + P + (1 if t_i is shown), where P is the section's
                // parameter count. The spans below must match that count.
                foreach (var row in _formModel.Rows)
                {
                    // With t_i shown and 2 parameters, sectionSpan is 6 (L, m, 2 parameters, t_i,
                    // F) and nameSpan is 5. The name then covers every row but F, where the
                    // measurement point sits.
                    int sectionSpan = (_showTi ? 4 : 3) + row.Parameters.Count;
                    int nameSpan = (_showTi ? 3 : 2) + row.Parameters.Count;
                    builder.OpenElement(64, "tbody");
                    builder.AddAttribute(65, "class", "z2-seg");

                    builder.OpenElement(66, "tr");
                    // Number, quantity and time columns span the whole section block. The number
                    // is shown 1-based (Order + 1).
                    AddSpannedCell(builder, 67, "td", sectionSpan, "z2-sum z2-fz-st", row.Section.Order + 1);
                    AddSpannedCell(builder, 71, "td", nameSpan, "z2-sum z2-cell-left z2-fz-name", row.Section.Name);
                    AddSpannedCell(builder, 75, "td", sectionSpan, "z2-sum z2-fz-kol", row.Section.DefaultQuantity.ToString("0.##"));
                    builder.AddMarkupContent(79, "<td class=\"z2-sum z2-fz-zy\">L</td>");
                    // L per cycle; a cycle with no cell prints empty.
                    foreach (var j in cycles)
                        AddCell(builder, 80, null, row.CellsByCycle[j]?.L.ToString() ?? "");
                    AddCell(builder, 83, "z2-sum z2-fz-sum", row.SumL);
                    // Average L spans the L, m and parameter rows and rounds up to a whole number.
                    AddSpannedCell(builder, 86, "td", 2 + row.Parameters.Count, "z2-sum z2-fz-avg", Math.Ceiling(row.AvgL).ToString("0"));
                    AddSpannedCell(builder, 90, "td", sectionSpan, "z2-sum z2-fz-t", Fdec(row.NormalTimeSeconds));
                    builder.CloseElement();

                    // m row: each quantity uses format 0.##, so 1.5 prints "1.5" and 2 prints "2".
                    // The sum column shows row.Count.
                    builder.OpenElement(94, "tr");
                    builder.AddMarkupContent(95, "<td class=\"z2-sum z2-fz-zy\">m</td>");
                    foreach (var j in cycles)
                    {
                        var cell = row.CellsByCycle[j];
                        AddCell(builder, 96, null, cell == null ? "" : cell.M.ToString("0.##"));
                    }
                    AddCell(builder, 99, "z2-sum z2-fz-sum", row.Count);
                    builder.CloseElement();

                    // Parameter rows show the short label with the full label as tooltip, one
                    // value per cycle from ParameterText, and an empty sum cell.
                    foreach (var parameter in row.Parameters)
                    {
                        builder.OpenElement(102, "tr");
                        builder.AddAttribute(103, "class", "z2-param-row");
                        builder.OpenElement(104, "td");
                        builder.AddAttribute(105, "class", "z2-sum z2-fz-zy");
                        builder.AddAttribute(106, "title", Z2ParameterLabel.Full(parameter));
                        builder.AddContent(107, Z2ParameterLabel.Short(parameter));
                        builder.CloseElement();
                        foreach (var j in cycles)
                            AddCell(builder, 108, null, ParameterText(row.CellsByCycle[j], parameter));
                        builder.AddMarkupContent(111, "<td class=\"z2-sum z2-fz-sum\"></td>");
                        builder.CloseElement();
                    }

                    // t_i row: values and sum in seconds, with average t_i spanning this row and
                    // the F row after it.
                    if (_showTi)
                    {
                        builder.OpenElement(112, "tr");
                        builder.AddMarkupContent(113, "<td class=\"z2-sum z2-fz-zy\">t<sub>i</sub></td>");
                        foreach (var j in cycles)
                        {
                            var cell = row.CellsByCycle[j];
                            AddCell(builder, 114, null, cell == null ? "" : Z2Time.Format(cell.TiSeconds, Z2TimeUnit.Seconds));
                        }
                        AddCell(builder, 117, "z2-sum z2-fz-sum", Z2Time.Format(row.SumTiSeconds, Z2TimeUnit.Seconds));
                        AddSpannedCell(builder, 120, "td", 2, "z2-sum z2-fz-avg", Fdec(row.AvgTiSeconds));
                        builder.CloseElement();
                    }

                    // F row: the measurement point fills the name column left free by nameSpan, F
                    // values in seconds follow, and the sum column repeats row.Count.
                    builder.OpenElement(124, "tr");
                    AddCell(builder, 125, "z2-sum z2-cell-left z2-fz-name", row.Section.MeasurementPoint);
                    builder.AddMarkupContent(128, "<td class=\"z2-sum z2-fz-zy\">F</td>");
                    foreach (var j in cycles)
                    {
                        var cell = row.CellsByCycle[j];
                        AddCell(builder, 129, null, cell == null ? "" : Z2Time.Format(cell.FSeconds, Z2TimeUnit.Seconds));
                    }
                    AddCell(builder, 132, "z2-sum z2-fz-sum", row.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Footer: a blank cell spans number, name, quantity, Zy and all cycles. The label
                // spans sum and average, and the total sits under t. With 5 cycles this is 9 + 2 +
                // 1 = 12 columns, the table's full width.
                builder.OpenElement(135, "tbody");
                builder.OpenElement(136, "tr");
                builder.OpenElement(137, "td");
                builder.AddAttribute(138, "colspan", cycles.Count + 4);
                builder.AddAttribute(139, "class", "z2-foot");
                builder.CloseElement();
                builder.OpenElement(140, "td");
                builder.AddAttribute(141, "colspan", "2");
                builder.AddAttribute(142, "class", "z2-foot z2-fz-foot");
                builder.AddContent(143, "∑tg [");
                builder.AddContent(144, UnitLabel(_gridUnit));
                builder.AddContent(145, "]:");
                builder.CloseElement();
                AddCell(builder, 146, "z2-foot z2-fz-t", Fdec(_formModel.TotalNormalTimeSeconds));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Both overloads bind the callback to this component, so it re-renders after the handler
        /// finishes. The Func&lt;Task&gt; form awaits the task before that render.
        /// </summary>
        private EventCallback<MouseEventArgs> ClickCallback(Action action) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, action);

        private EventCallback<MouseEventArgs> ClickCallback(Func<Task> action) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, action);

        /// <summary>
        /// Adapts a typed renderer to a grid cell template by casting the row's DataItem to T. Grid
        /// rows must therefore be T, or the cast throws.
        /// </summary>
        private static RenderFragment<GridDataColumnCellDisplayTemplateContext> CellTemplate<T>(Action<RenderTreeBuilder, T> render) =>
            context => cell => render(cell, (T)context.DataItem);

        /// <summary>
        /// Adds a tab page using sequence numbers sequence to sequence+2.
        /// </summary>
        private static void AddTabPage(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
        {
            builder.OpenComponent<DxTabPage>(sequence);
            builder.AddComponentParameter(sequence + 1, "Text", text);
            builder.AddAttribute(sequence + 2, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Modal with title, text and two buttons. A region restarts numbering at 0, so the inner
        /// numbers cannot clash with the caller's, which reserves only one number.
        /// </summary>
        private static void AddModal(RenderTreeBuilder builder, int sequence, string title, string text,
                                     string cancelText, EventCallback<MouseEventArgs> onCancel,
                                     string confirmText, EventCallback<MouseEventArgs> onConfirm)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "z2-modal-backdrop");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "z2-modal");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "z2-modal-title");
            builder.AddContent(6, title);
            builder.CloseElement();
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "z2-modal-text");
            builder.AddContent(9, text);
            builder.CloseElement();
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "z2-modal-actions");
            AddButton(builder, 12, "mma-btn", null, cancelText, onCancel);
            AddButton(builder, 19, "mma-btn mma-btn-primary", null, confirmText, onConfirm);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Button using seven sequence numbers (sequence to sequence+6). A null style or title and
        /// a false disabled are left off the element by Blazor.
        /// </summary>
        private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string? title, string text,
                                      EventCallback<MouseEventArgs> onClick, string? style = null, bool disabled = false)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "style", style);
            builder.AddAttribute(sequence + 3, "title", title);
            builder.AddAttribute(sequence + 4, "disabled", disabled);
            builder.AddAttribute(sequence + 5, "onclick", onClick);
            builder.AddContent(sequence + 6, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Opens a chip-row div using five sequence numbers and leaves it open. Callers add chips
        /// and must then call CloseElement themselves.
        /// </summary>
        private static void OpenChipRow(RenderTreeBuilder builder, int sequence, string ariaLabel,
                                        string? style = null, string cssClass = "mma-chip-row")
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "role", "group");
            builder.AddAttribute(sequence + 3, "aria-label", ariaLabel);
            builder.AddAttribute(sequence + 4, "style", style);
        }

        /// <summary>
        /// Chip using four sequence numbers. The class gains "active" only for the selected option.
        /// </summary>
        private static void AddChip(RenderTreeBuilder builder, int sequence, bool active, string text, EventCallback<MouseEventArgs> onClick)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "class", "mma-chip " + (active ? "active" : ""));
            builder.AddAttribute(sequence + 2, "onclick", onClick);
            builder.AddContent(sequence + 3, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Hint paragraph using three sequence numbers.
        /// </summary>
        private static void AddEmptyHint(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenElement(sequence, "p");
            builder.AddAttribute(sequence + 1, "class", "mma-empty-hint");
            builder.AddContent(sequence + 2, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Eyebrow heading using four sequence numbers; a null style leaves no style attribute.
        /// </summary>
        private static void AddEyebrow(RenderTreeBuilder builder, int sequence, string text, string? style = null)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "mma-eyebrow");
            builder.AddAttribute(sequence + 2, "style", style);
            builder.AddContent(sequence + 3, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Monospaced span using three sequence numbers; null text renders an empty span.
        /// </summary>
        private static void AddMono(RenderTreeBuilder builder, int sequence, string? text)
        {
            builder.OpenElement(sequence, "span");
            builder.AddAttribute(sequence + 1, "class", "num-mono");
            builder.AddContent(sequence + 2, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Number input with hint, using fourteen sequence numbers. The value is written with
        /// invariant culture and up to two decimals, so 2.5 reads "2.5" and 1.234 reads "1.23"
        /// under any UI culture.
        /// </summary>
        private void AddEpsInput(RenderTreeBuilder builder, int sequence, string? rowStyle, double value,
                                 Func<string?, Task> save, string hint)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "mma-input-row");
            builder.AddAttribute(sequence + 2, "style", rowStyle);
            builder.OpenElement(sequence + 3, "input");
            builder.AddAttribute(sequence + 4, "type", "number");
            builder.AddAttribute(sequence + 5, "step", "0.5");
            builder.AddAttribute(sequence + 6, "min", "0.1");
            builder.AddAttribute(sequence + 7, "class", "mma-input");
            builder.AddAttribute(sequence + 8, "style", "max-width:7rem");
            builder.AddAttribute(sequence + 9, "value", value.ToString("0.##", CultureInfo.InvariantCulture));
            // On change the raw input text, possibly null, goes to save, which is responsible for
            // parsing it.
            builder.AddAttribute(sequence + 10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => save(e.Value?.ToString())));
            builder.CloseElement();
            builder.OpenElement(sequence + 11, "span");
            builder.AddAttribute(sequence + 12, "style", "margin-left:0.5rem;color:var(--ink-mut,#666);font-size:0.85rem");
            builder.AddContent(sequence + 13, hint);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Fixed-width bound column using five sequence numbers.
        /// </summary>
        private static void AddDataColumn(RenderTreeBuilder builder, int sequence, string fieldName, string caption, string width)
        {
            builder.OpenComponent<DxGridDataColumn>(sequence);
            builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
            builder.AddComponentParameter(sequence + 2, "Caption", caption);
            builder.AddComponentParameter(sequence + 3, "Width", width);
            builder.CloseComponent();
        }

        /// <summary>
        /// Bound column with a minimum width instead of a fixed one, using the same five-number
        /// layout.
        /// </summary>
        private static void AddMinWidthColumn(RenderTreeBuilder builder, int sequence, string fieldName, string caption, int minWidth)
        {
            builder.OpenComponent<DxGridDataColumn>(sequence);
            builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
            builder.AddComponentParameter(sequence + 2, "Caption", caption);
            builder.AddComponentParameter(sequence + 3, "MinWidth", minWidth);
            builder.CloseComponent();
        }

        /// <summary>
        /// Template column using five sequence numbers. FieldName is set only when given, otherwise
        /// its number stays unused.
        /// </summary>
        private static void AddTemplateColumn(RenderTreeBuilder builder, int sequence, string caption, string width,
                                              RenderFragment<GridDataColumnCellDisplayTemplateContext> template,
                                              string? fieldName = null)
        {
            builder.OpenComponent<DxGridDataColumn>(sequence);
            if (fieldName != null)
                builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
            builder.AddComponentParameter(sequence + 2, "Caption", caption);
            builder.AddComponentParameter(sequence + 3, "Width", width);
            builder.AddAttribute(sequence + 4, "CellDisplayTemplate", template);
            builder.CloseComponent();
        }

        /// <summary>
        /// Fixed-pixel col element using two sequence numbers.
        /// </summary>
        private static void AddPrintColumn(RenderTreeBuilder builder, int sequence, int width)
        {
            builder.OpenElement(sequence, "col");
            builder.AddAttribute(sequence + 1, "style", "width:" + width + "px");
            builder.CloseElement();
        }

        /// <summary>
        /// Cell of the given element type (th or td) with a row span, using four sequence numbers.
        /// Content is an object, so numbers are rendered as text.
        /// </summary>
        private static void AddSpannedCell(RenderTreeBuilder builder, int sequence, string element, int rowSpan,
                                           string? cssClass, object? content)
        {
            builder.OpenElement(sequence, element);
            builder.AddAttribute(sequence + 1, "rowspan", rowSpan);
            builder.AddAttribute(sequence + 2, "class", cssClass);
            builder.AddContent(sequence + 3, content);
            builder.CloseElement();
        }

        /// <summary>
        /// Plain table cell using three sequence numbers; a null class leaves no class attribute.
        /// </summary>
        private static void AddCell(RenderTreeBuilder builder, int sequence, string? cssClass, object? content)
        {
            builder.OpenElement(sequence, "td");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddContent(sequence + 2, content);
            builder.CloseElement();
        }
    }
}
