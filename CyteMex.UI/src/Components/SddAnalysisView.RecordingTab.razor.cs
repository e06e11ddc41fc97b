/*
 * Builds the recording tab of the SDD analysis view as a hand-written render tree. When there are
 * several systems it shows a row of chips for picking one, and it always emits a datalist of
 * activity names. Before recording starts it shows only a start button and a hint. After that it
 * shows the record bar and optional palette, an editable DxGrid of event rows, event cards and a
 * count line, with the record block above or below the grid depending on _newRowAtTop. A
 * duration-insert modal is laid over everything while it is open and has an anchor event, and
 * captured references land in _gridWrap, _grid and _durationConfirmBtn.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Soltelix.Core.Sdd;
using CyteMex.Sync;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components
{
    public partial class SddAnalysisView : ComponentBase, IDisposable
    {
        /// <summary>
        /// Builds the recording tab by hand on a RenderTreeBuilder; the sequence numbers in each frame
        /// are fixed literals so the diff can match frames between renders, and they must stay
        /// unique and must not be reused for a different element.
        /// </summary>
        private RenderFragment RenderRecordingTab() => __builder3 =>
        {
            // The chip row appears only with two or more systems; a single system has no
            // alternative to switch to.
            if (_analysis.Systems.Count > 1)
            {
                __builder3.OpenElement(0, "div");
                __builder3.AddAttribute(1, "class", "sdd-system-selector mma-chip-row");
                __builder3.AddAttribute(2, "role", "group");
                __builder3.AddAttribute(3, "aria-label", Loc["sdd.sysAria"]);
                foreach (var s in _analysis.Systems)
                {
                    // Copying the Id into a loop local gives each click lambda its own value, so
                    // every chip selects its own system rather than the last one iterated.
                    var sid = s.Id;
                    __builder3.OpenElement(4, "button");
                    // The null-conditional compare leaves every chip inactive while _activeSystem
                    // is null, instead of throwing.
                    __builder3.AddAttribute(5, "class", "mma-chip " + (_activeSystem?.Id == sid ? "active" : ""));
                    __builder3.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSystem(sid)));
                    __builder3.OpenElement(7, "span");
                    // A system without a Kind gets the extra undefined-badge class; KindBadge and
                    // KindBadgeTitle still receive the null Kind.
                    __builder3.AddAttribute(8, "class", "sdd-kind-badge " + (s.Kind is null ? "sdd-kind-badge-undef" : ""));
                    __builder3.AddAttribute(9, "title", KindBadgeTitle(s.Kind));
                    __builder3.AddContent(10, KindBadge(s.Kind));
                    __builder3.CloseElement();
                    __builder3.AddContent(11, s.Name);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
            }

            // Any input whose list attribute names sdd-act-list offers these options as
            // suggestions; with no activity names the datalist is empty and suggests nothing.
            __builder3.OpenElement(12, "datalist");
            __builder3.AddAttribute(13, "id", "sdd-act-list");
            foreach (var n in _activityNames)
            {
                __builder3.OpenElement(14, "option");
                __builder3.AddAttribute(15, "value", n);
                __builder3.CloseElement();
            }
            __builder3.CloseElement();

            // Until recording starts, the grid, cards, record bar and palette are not rendered at
            // all; only the start prompt is.
            if (!RecordingStarted)
            {
                __builder3.OpenElement(16, "div");
                __builder3.AddAttribute(17, "class", "sdd-recorder");
                __builder3.OpenElement(18, "button");
                __builder3.AddAttribute(19, "class", "mma-btn mma-btn-primary sdd-start-btn");
                __builder3.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecording));
                // AddMarkupContent is used so the character entity is parsed as HTML rather than
                // escaped as literal text.
                __builder3.AddMarkupContent(21, "&#9654; ");
                __builder3.AddContent(22, Loc["sdd.start"]);
                __builder3.CloseElement();
                __builder3.OpenElement(23, "p");
                __builder3.AddAttribute(24, "class", "mma-empty-hint");
                __builder3.AddContent(25, Loc["sdd.startHint"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            else
            {
                // Mód új eseménnyel — a felvételi blokk a tábla FÖLÉ kerül.
                if (_newRowAtTop)
                {
                    // These placements use sequence numbers 26 and 27, distinct from 67 and 68
                    // below the grid, so switching _newRowAtTop changes frames rather than reusing
                    // them for another position.
                    __builder3.AddContent(26, RecordBar);
                    if (_paletteEnabled)
                    {
                        __builder3.AddContent(27, Palette);
                    }
                }

                // The alert stays visible as long as _timeInvalidRowId holds a row id; role alert
                // makes screen readers announce it when it appears.
                if (_timeInvalidRowId is not null)
                {
                    __builder3.OpenElement(28, "div");
                    __builder3.AddAttribute(29, "class", "sdd-time-error");
                    __builder3.AddAttribute(30, "role", "alert");
                    __builder3.AddContent(31, TimeOrderMessage);
                    __builder3.CloseElement();
                }

                // A nested fragment has its own sequence space, which is why its numbering starts
                // again at 0 without clashing with the outer builder.
                RenderFragment validators = __builder4 =>
                {
                    __builder4.OpenComponent<GridFieldValidator>(0);
                    __builder4.AddComponentParameter(1, "Validate", new Func<object, IReadOnlyList<(string, string)>>(ValidateRowTime));
                    // The bool result is ignored; every validation pass just triggers a re-render
                    // of this component.
                    __builder4.AddComponentParameter(2, "OnValidated", EventCallback.Factory.Create<bool>(this, a => StateHasChanged()));
                    __builder4.CloseComponent();
                };

                __builder3.OpenElement(32, "div");
                __builder3.AddAttribute(33, "class", "sdd-grid-wrap");
                // A tabindex of -1 lets script focus the wrapper while keeping it out of the Tab
                // order.
                __builder3.AddAttribute(34, "tabindex", "-1");
                __builder3.AddElementReferenceCapture(35, value => _gridWrap = value);
                __builder3.OpenComponent<DxGrid>(36);
                // With KeyFieldName set to Id, the grid tracks row identity by each row's Id
                // value, so Id values must be unique within _eventRows.
                __builder3.AddComponentParameter(37, "Data", _eventRows);
                __builder3.AddComponentParameter(38, "KeyFieldName", "Id");
                __builder3.AddComponentParameter(39, "ShowAllRows", true);
                __builder3.AddComponentParameter(40, "FocusedRowEnabled", true);
                // Cell editing starts when a key is typed in the focused cell, and Enter moves
                // down the same column instead of across the row.
                __builder3.AddComponentParameter(41, "EditMode", GridEditMode.EditCell);
                __builder3.AddComponentParameter(42, "EditorRenderMode", GridEditorRenderMode.Integrated);
                __builder3.AddComponentParameter(43, "EditOnKeyPress", true);
                __builder3.AddComponentParameter(44, "EnterKeyDirection", GridEnterKeyDirection.Column);
                __builder3.AddComponentParameter(45, "ValidationEnabled", true);
                __builder3.AddComponentParameter(46, "ColumnResizeMode", GridColumnResizeMode.NextColumn);
                // Layout loading and saving go through Func delegates returning Task rather than
                // EventCallback, so these handlers do not trigger a re-render of this component on
                // their own.
                __builder3.AddComponentParameter(47, "LayoutAutoLoading", new Func<GridPersistentLayoutEventArgs, System.Threading.Tasks.Task>(OnGridLayoutLoading));
                __builder3.AddComponentParameter(48, "LayoutAutoSaving", new Func<GridPersistentLayoutEventArgs, System.Threading.Tasks.Task>(OnGridLayoutSaving));
                __builder3.AddComponentParameter(49, "EditModelSaving", EventCallback.Factory.Create<GridEditModelSavingEventArgs>(this, OnEditModelSaving));
                __builder3.AddComponentParameter(50, "EditCanceling", EventCallback.Factory.Create<GridEditCancelingEventArgs>(this, OnEditCanceling));
                __builder3.AddComponentParameter(51, "RowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, OnRowClick));
                __builder3.AddComponentParameter(52, "SelectionMode", GridSelectionMode.Single);
                // Clicking a row does not select it; clicks reach OnRowClick, and the selection
                // only changes through the grid, which reports it via SelectedDataItemsChanged.
                __builder3.AddComponentParameter(53, "AllowSelectRowByClick", false);
                __builder3.AddComponentParameter(54, "ContextMenus", GridContextMenus.DataRow);
                __builder3.AddComponentParameter(55, "CustomizeContextMenu", new Action<GridCustomizeContextMenuEventArgs>(OnCustomizeContextMenu));
                __builder3.AddComponentParameter(56, "CustomizeElement", new Action<GridCustomizeElementEventArgs>(OnCustomizeGridElement));
                __builder3.AddComponentParameter(57, "SelectedDataItems", _selectedRows);
                // This callback writes the grid's selection back into _selectedRows, which is
                // passed in as SelectedDataItems on the next render.
                __builder3.AddComponentParameter(58, "SelectedDataItemsChanged", EventCallback.Factory.Create<IReadOnlyList<object>>(this, value => _selectedRows = value));
                __builder3.AddComponentParameter(59, "CustomValidators", validators);
                __builder3.AddComponentParameter(60, "Columns", new RenderFragment(BuildGridColumns));
                // The captured component is cast to DxGrid and stored in _grid.
                __builder3.AddComponentReferenceCapture(61, value => _grid = (DxGrid)value);
                __builder3.CloseComponent();
                __builder3.CloseElement();

                // The cards get the rows from CardRows and the id from NewestEventId; restamping
                // calls ReStampNewest, and deleting passes the card's Guid to RequestDelete.
                __builder3.OpenComponent<SddEventCards>(62);
                __builder3.AddComponentParameter(63, "Rows", CardRows);
                __builder3.AddComponentParameter(64, "NewestId", NewestEventId);
                __builder3.AddComponentParameter(65, "OnRestamp", EventCallback.Factory.Create(this, ReStampNewest));
                __builder3.AddComponentParameter(66, "OnDelete", EventCallback.Factory.Create<Guid>(this, id => RequestDelete(id)));
                __builder3.CloseComponent();

                // Mód régi eseménnyel — a felvételi blokk marad a tábla ALATT.
                if (!_newRowAtTop)
                {
                    if (_paletteEnabled)
                    {
                        __builder3.AddContent(67, Palette);
                    }
                    __builder3.AddContent(68, RecordBar);
                }

                __builder3.OpenElement(69, "div");
                __builder3.AddAttribute(70, "class", "sdd-recorder-meta");
                // The null-forgiving operator means _activeSystem must be set whenever
                // RecordingStarted is true; a null here throws while rendering.
                __builder3.AddContent(71, Loc.F("sdd.meta", this._sortedEvents.Count, this._activeSystem!.Name));
                __builder3.CloseElement();
            }

            // The modal needs both the open flag and an anchor event; if either is missing,
            // nothing is rendered.
            if (_durationInsertOpen && _durationAnchor is not null)
            {
                // TimeExpression tells the editor which field it is bound to, in the form Blazor's
                // forms infrastructure uses to identify a field.
                Expression<Func<DateTime>> durationExpression = () => _durationValue;

                __builder3.OpenElement(72, "div");
                __builder3.AddAttribute(73, "class", "sdd-modal-backdrop");
                __builder3.OpenElement(74, "div");
                __builder3.AddAttribute(75, "class", "sdd-modal");
                // Key presses anywhere inside the modal box go to OnDurationModalKey; the backdrop
                // around it has no handler of its own.
                __builder3.AddAttribute(76, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDurationModalKey));
                __builder3.OpenElement(77, "div");
                __builder3.AddAttribute(78, "class", "sdd-modal-title");
                __builder3.AddContent(79, Loc["sdd.insTitle"]);
                __builder3.CloseElement();
                __builder3.OpenElement(80, "p");
                __builder3.AddAttribute(81, "class", "sdd-modal-text");
                // The anchor's UTC timestamp is converted to the machine's local time before
                // formatting as day.month.year and 24-hour time.
                __builder3.AddContent(82, Loc.F("sdd.insText", this._durationAnchor!.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
                __builder3.CloseElement();
                __builder3.OpenElement(83, "div");
                __builder3.AddAttribute(84, "class", "sdd-duration-row");
                __builder3.OpenElement(85, "span");
                __builder3.AddAttribute(86, "class", "sdd-neworder-label");
                __builder3.AddContent(87, Loc["sdd.insDur"]);
                __builder3.CloseElement();
                __builder3.OpenComponent<DxTimeEdit<DateTime>>(88);
                __builder3.AddComponentParameter(89, "DisplayFormat", "HH:mm:ss");
                __builder3.AddComponentParameter(90, "NullText", "HH:mm:ss");
                __builder3.AddComponentParameter(91, "Mask", "HH:mm:ss");
                __builder3.AddComponentParameter(92, "ShowSpinButtons", true);
                // The duration is kept as a DateTime, and with the HH:mm:ss format and mask only
                // its time-of-day part is shown and edited.
                __builder3.AddComponentParameter(93, "Time", _durationValue);
                // Each change writes straight back into _durationValue, giving the editor two-way
                // binding.
                __builder3.AddComponentParameter(94, "TimeChanged", EventCallback.Factory.Create<DateTime>(this, value => _durationValue = value));
                __builder3.AddComponentParameter(95, "TimeExpression", durationExpression);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.OpenElement(96, "div");
                __builder3.AddAttribute(97, "class", "sdd-modal-actions");
                __builder3.OpenElement(98, "button");
                __builder3.AddAttribute(99, "class", "mma-btn");
                __builder3.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDurationInsert));
                __builder3.AddContent(101, Loc["sdd.cancel"]);
                __builder3.CloseElement();
                __builder3.OpenElement(102, "button");
                __builder3.AddAttribute(103, "class", "mma-btn mma-btn-primary");
                __builder3.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDurationInsert));
                // The confirm button's element reference is stored in _durationConfirmBtn.
                __builder3.AddElementReferenceCapture(105, value => _durationConfirmBtn = value);
                __builder3.AddContent(106, Loc["sdd.insert"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                // These four closes end the duration row's parent chain in order: actions div,
                // modal, and backdrop, matching the opens above.
                __builder3.CloseElement();
            }
        };
    }
}
