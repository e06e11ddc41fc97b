/*
 * Builds the column set of the SDD event grid as one render fragment: fourteen DevExpress grid
 * data columns in fixed order. They run from Date and Time through Activity, Note, Index,
 * Performance, Connected, Duration and Exclusive to the five classification codes. Every column
 * turns sorting off and takes its visibility from one of the view's _paneCol fields, read each
 * time the fragment renders. Rows are cast to SddEventRow; the row whose IsStart is set gets a
 * locked START cell under Activity and a fixed YES under Exclusive. The classification columns
 * pass display to CodeCell and editing to classEditor with their CategoryDimension, while Index
 * and Performance use IndexEditTemplate and PerformanceEditTemplate.
 */
using System.Collections.Generic;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Categories;

namespace CyteMex.UI.Components;

/// <summary>
/// SDD analysis view. One continuous event table with a fixed START row.
/// Columns: Date, Time, Activity (combo + free text), Note, #, L, Conn(ected),
/// dur, Excl(usive), then the five classification dimensions.
/// </summary>
public partial class SddAnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Columns of the event table. <paramref name="names"/> feeds the
    /// activity combo box of the edit cell.
    /// </summary>
    internal RenderFragment EventColumns(IEnumerable<string> names) => __builder2 => {
        // Date column, bound by field name to DateText and read-only, so the grid offers no editor
        // for it. Its caption comes from Loc under a key, and with sorting off the grid keeps rows
        // in the order of its data.
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(485);
        __builder2.AddComponentParameter(486, "FieldName", "DateText");
        __builder2.AddComponentParameter(487, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.date"]));
        __builder2.AddComponentParameter(488, "Width", "100");
        __builder2.AddComponentParameter(489, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(490, "ReadOnly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        // Visibility is read from _paneColDate when this fragment runs, so a change to that field
        // shows only after the grid renders its columns again. The same holds for each column's
        // _paneCol field below.
        __builder2.AddComponentParameter(491, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColDate));
        __builder2.CloseComponent();
        // Whitespace text between column components; it adds no column and recurs after each
        // column below.
        __builder2.AddMarkupContent(492, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(493);
        // Time column mirrors Date: bound to TimeText, read-only, unsortable, and 86 wide instead
        // of 100.
        __builder2.AddComponentParameter(494, "FieldName", "TimeText");
        __builder2.AddComponentParameter(495, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.time"]));
        __builder2.AddComponentParameter(496, "Width", "86");
        __builder2.AddComponentParameter(497, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(498, "ReadOnly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder2.AddComponentParameter(499, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColTime));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(500, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(501);
        // Activity column sets no Width, leaving its width to the grid. It is the only column here
        // with both a display and an edit template written inline.
        __builder2.AddComponentParameter(502, "FieldName", "ActivityName");
        __builder2.AddComponentParameter(503, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.act"]));
        __builder2.AddComponentParameter(504, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(505, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColAct));
        // The display template draws the cell from the row object itself, not from the
        // ActivityName field value alone, so it can show the row number and the START lock.
        __builder2.AddAttribute(506, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            // The cast assumes every data item in this grid is an SddEventRow; any other item type
            // throws InvalidCastException here.
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            // The START row shows a fixed locked label instead of its number and name. It returns
            // before any of the spans below are opened, so no element is left unclosed.
            if (r.IsStart) {
                __builder3.AddMarkupContent(507, "<span class=\"sdd-locked-cell\">START</span>");

                return;
            }

            // Other rows render an outer span holding a number prefix span followed by a name
            // span, so styles can target the prefix and the name apart.
            __builder3.OpenElement(507, "span");
            __builder3.AddAttribute(507, "class", "sdd-col-code");
            __builder3.OpenElement(507, "span");
            __builder3.AddAttribute(507, "class", "sdd-num-prefix");

            // A Number of 0 gives an empty prefix; any other number gets a trailing dot. Number 3
            // with name "Setup" shows as "3." then "Setup", and Number 0 shows just "Setup".
            var __code = r.Number == 0 ? string.Empty : r.Number + ".";

            __builder3.AddContent(507, __code);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.OpenElement(507, "span");
            __builder3.AddAttribute(507, "class", "sdd-act-text");
            // ActivityName is written as text content, so any markup in a typed name appears as
            // literal characters rather than HTML.
            __builder3.AddContent(507, r.ActivityName);
            __builder3.CloseElement();
        }));

        // The edit template replaces the default editor with a combo of known names that also
        // accepts free text.
        __builder2.AddAttribute(508, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            // The edit template reads EditModel, not DataItem, so the combo below reads and writes
            // the grid's edit object for the row.
            SddAnalysisView.SddEventRow rSa = (SddAnalysisView.SddEventRow)context.EditModel;

            // In edit mode the START row stays locked: it gets the same label and no combo, so its
            // activity name cannot be changed from this cell.
            if (rSa.IsStart) {
                __builder3.AddMarkupContent(509, "<span class=\"sdd-locked-cell\">START</span>");

                return;
            }

            // Combo over plain strings. It is bound through Text rather than a selected value, so
            // the stored name is whatever text the box holds.
            __builder3.OpenComponent<DxComboBox<string, string>>(510);
            // names is passed through as given and never enumerated by this method. The combo
            // reads it when it renders, so a lazy sequence is evaluated at that point, each time
            // an Activity cell is edited.
            __builder3.AddComponentParameter(511, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>>(names));
            // With user input allowed, a name that is not in names is kept as typed. This gives
            // the free-text half of the Activity column.
            __builder3.AddComponentParameter(512, "AllowUserInput", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(513, "SearchMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ListSearchMode>(DevExpress.Blazor.ListSearchMode.AutoSearch));
            // NullText is the placeholder shown while the text is empty, taken from Loc under its
            // own key.
            __builder3.AddComponentParameter(514, "NullText", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["sdd.noAct"]));
            __builder3.AddComponentParameter(515, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(rSa.ActivityName));
            // Each text change is assigned straight to ActivityName on the edit object. There is
            // no trimming and no lookup against names here, so duplicates and near-duplicates of
            // list entries pass through unchanged.
            __builder3.AddComponentParameter(516, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => rSa.ActivityName = __value, rSa.ActivityName))));
            // The expression names ActivityName as the bound field, so the combo can tie itself to
            // that field in the form's edit context.
            __builder3.AddComponentParameter(517, "TextExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((() => rSa.ActivityName)));
            __builder3.CloseComponent();
        }));
        // The Activity column closes only after both templates are attached, since parameters can
        // only be added while the component is open.
        __builder2.CloseComponent();

        __builder2.AddMarkupContent(518, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(519);
        // Note column has no ReadOnly and no template, so the grid's default editor for the Note
        // field is used.
        __builder2.AddComponentParameter(520, "FieldName", "Note");
        __builder2.AddComponentParameter(521, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.note"]));
        __builder2.AddComponentParameter(522, "Width", "140");
        __builder2.AddComponentParameter(523, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(524, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColNote));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(525, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(526);
        // Index column is shown with the grid's default display and edited through
        // IndexEditTemplate, a method of this view.
        __builder2.AddComponentParameter(527, "FieldName", "Index");
        __builder2.AddComponentParameter(528, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.index"]));
        __builder2.AddComponentParameter(529, "Width", "70");
        __builder2.AddComponentParameter(530, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        // Centred alignment applies to Index, Performance, Connected, Duration, Exclusive and the
        // five classification columns. Date, Time, Activity and Note keep the grid default.
        __builder2.AddComponentParameter(531, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(532, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColIndex));
        // The cast turns the method group into a RenderFragment over the edit template context,
        // which is the type the CellEditTemplate parameter takes.
        __builder2.AddAttribute(533, "CellEditTemplate", (RenderFragment<GridDataColumnCellEditTemplateContext>)IndexEditTemplate);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(541, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(542);
        // Performance column follows the Index pattern: centred, default display, and
        // PerformanceEditTemplate as its editor.
        __builder2.AddComponentParameter(543, "FieldName", "Performance");
        __builder2.AddComponentParameter(544, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.l"]));
        __builder2.AddComponentParameter(545, "Width", "70");
        __builder2.AddComponentParameter(546, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(547, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(548, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColL));
        __builder2.AddAttribute(549, "CellEditTemplate", (RenderFragment<GridDataColumnCellEditTemplateContext>)PerformanceEditTemplate);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(558, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(559);
        // Connected column has no template and is not read-only, so the grid uses its default
        // editor for the Connected field.
        __builder2.AddComponentParameter(560, "FieldName", "Connected");
        __builder2.AddComponentParameter(561, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.conn"]));
        __builder2.AddComponentParameter(562, "Width", "60");
        __builder2.AddComponentParameter(563, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(564, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(565, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColConn));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(566, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(567);
        // Duration column is read-only, so the grid offers no editor for it and only shows the
        // value of the Duration field.
        __builder2.AddComponentParameter(568, "FieldName", "Duration");
        __builder2.AddComponentParameter(569, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.dur"]));
        __builder2.AddComponentParameter(570, "Width", "80");
        __builder2.AddComponentParameter(571, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(572, "ReadOnly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder2.AddComponentParameter(573, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(574, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColDur));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(575, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(576);
        // Exclusive column is read-only and replaces the default display with a YES or NO label.
        __builder2.AddComponentParameter(577, "FieldName", "Exclusive");
        __builder2.AddComponentParameter(578, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["col.excl"]));
        __builder2.AddComponentParameter(579, "Width", "90");
        __builder2.AddComponentParameter(580, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(581, "ReadOnly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder2.AddComponentParameter(582, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColExcl));
        __builder2.AddComponentParameter(583, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddAttribute(584, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            // Same cast as in the Activity column; a non-SddEventRow item throws here too.
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            // The START row always shows YES, whatever its Exclusive field holds, and returns
            // before the general branch.
            if (r.IsStart) {
                __builder3.AddMarkupContent(585, "<span class=\"sdd-excl-no\">YES</span>");

                return;
            }

            __builder3.OpenElement(586, "span");
            // Class and text follow the same flag: true gives "sdd-excl-yes" with YES, and false
            // gives "sdd-excl-no" with NO.
            __builder3.AddAttribute(587, "class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Exclusive ? "sdd-excl-yes" : "sdd-excl-no"));
            __builder3.AddContent(588, r.Exclusive ? "YES" : "NO");
            __builder3.CloseElement();
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(592, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(593);
        // First of five classification columns, one per CategoryDimension (M, B, A, V, Custom).
        // They are identical except for field name, visibility flag and the dimension passed on.
        __builder2.AddComponentParameter(594, "FieldName", "CodeM");
        // The caption is built by ClassCaption for the dimension instead of being read from Loc
        // directly.
        __builder2.AddComponentParameter(595, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ClassCaption(CategoryDimension.M)));
        __builder2.AddComponentParameter(596, "Width", "110");
        __builder2.AddComponentParameter(597, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(598, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(599, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColM));
        __builder2.AddAttribute(600, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            // Display content comes from CodeCell for this row and dimension M. This template does
            // not check IsStart itself, so the START row goes through CodeCell like any other row.
            __builder3.AddContent(601, CodeCell(r, CategoryDimension.M));
        }));
        __builder2.AddAttribute(602, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            // Editing passes EditModel uncast to classEditor together with the dimension, and the
            // result becomes the cell's content.
            __builder3.AddContent(603, classEditor(context.EditModel, CategoryDimension.M));
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(614, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(615);
        // Same pattern as CodeM for dimension B: bound to CodeB and shown by _paneColB.
        __builder2.AddComponentParameter(616, "FieldName", "CodeB");
        __builder2.AddComponentParameter(617, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ClassCaption(CategoryDimension.B)));
        __builder2.AddComponentParameter(618, "Width", "110");
        __builder2.AddComponentParameter(619, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(620, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(621, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColB));
        __builder2.AddAttribute(622, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            __builder3.AddContent(623, CodeCell(r, CategoryDimension.B));
        }));
        __builder2.AddAttribute(624, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            __builder3.AddContent(625, classEditor(context.EditModel, CategoryDimension.B));
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(636, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(637);
        // Same pattern for dimension A: bound to CodeA and shown by _paneColA.
        __builder2.AddComponentParameter(638, "FieldName", "CodeA");
        __builder2.AddComponentParameter(639, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ClassCaption(CategoryDimension.A)));
        __builder2.AddComponentParameter(640, "Width", "110");
        __builder2.AddComponentParameter(641, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(642, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(643, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColA));
        __builder2.AddAttribute(644, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            __builder3.AddContent(645, CodeCell(r, CategoryDimension.A));
        }));
        __builder2.AddAttribute(646, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            __builder3.AddContent(647, classEditor(context.EditModel, CategoryDimension.A));
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(658, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(659);
        // Same pattern for dimension V: bound to CodeV and shown by _paneColV.
        __builder2.AddComponentParameter(660, "FieldName", "CodeV");
        __builder2.AddComponentParameter(661, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ClassCaption(CategoryDimension.V)));
        __builder2.AddComponentParameter(662, "Width", "110");
        __builder2.AddComponentParameter(663, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(664, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(665, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColV));
        __builder2.AddAttribute(666, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            __builder3.AddContent(667, CodeCell(r, CategoryDimension.V));
        }));
        __builder2.AddAttribute(668, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            __builder3.AddContent(669, classEditor(context.EditModel, CategoryDimension.V));
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(680, "\r\n                    ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(681);
        // Same pattern for CategoryDimension.Custom: bound to CodeCustom and shown by
        // _paneColCustom.
        __builder2.AddComponentParameter(682, "FieldName", "CodeCustom");
        __builder2.AddComponentParameter(683, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ClassCaption(CategoryDimension.Custom)));
        __builder2.AddComponentParameter(684, "Width", "110");
        __builder2.AddComponentParameter(685, "AllowSort", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder2.AddComponentParameter(686, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridTextAlignment>(DevExpress.Blazor.GridTextAlignment.Center));
        __builder2.AddComponentParameter(687, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_paneColCustom));
        __builder2.AddAttribute(688, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
            SddAnalysisView.SddEventRow r = (SddAnalysisView.SddEventRow)context.DataItem;

            __builder3.AddContent(689, CodeCell(r, CategoryDimension.Custom));
        }));
        __builder2.AddAttribute(690, "CellEditTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellEditTemplateContext>)((context) => (__builder3) => {
            __builder3.AddContent(691, classEditor(context.EditModel, CategoryDimension.Custom));
        }));
        // Closing the Custom column ends the fragment, so a column added after this call comes
        // after Custom in the grid's column order.
        __builder2.CloseComponent();
    };
}
