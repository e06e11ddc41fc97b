/*
 * Builds this component's markup in C# with RenderTreeBuilder rather than Razor markup. With no
 * analysis loaded it shows only a not-found message; otherwise it renders a header, a DevExpress
 * tab strip with an action bar, and four modal dialogs. Each dialog renders only while its state
 * field marks it open (_recycleOpen, a non-empty _pendingDeleteIds, _renameActId, _deleteActId),
 * so opening or closing one means setting that field and letting the component re-render. Handlers
 * are created through EventCallback.Factory with this as receiver, so Blazor re-renders the
 * component after each one runs, which makes field changes in lambdas show up at once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Media;
using Soltelix.Core.Sdd;
using DevExpress.Blazor;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Sequence numbers are fixed constants per call site so the render-tree diff can match frames
    /// between renders; inserting a new call needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The helpers below read _analysis with the null-forgiving operator, so they rely on this
        // early return having excluded null.
        if (_analysis is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mma-container");
            builder.OpenElement(2, "p");
            builder.AddContent(3, Loc["sdd.notFound"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sdd-shell sdd-shell-wide");
        // The dialogs follow the tabs inside the same shell div, and each helper emits nothing
        // while its dialog is closed, so calling all four on every render is harmless.
        RenderHeader(builder);
        RenderTabs(builder);
        RenderRecycleBin(builder);
        RenderDeleteEventsDialog(builder);
        RenderRenameActivityDialog(builder);
        RenderDeleteActivityDialog(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out one flex row: a back button to /sdd, the analysis name as a heading, and a
    /// MediaButton bound to the SDD method and this component's Id.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display:flex;align-items:center;gap:0.75rem;margin-bottom:0.75rem");
        builder.OpenComponent<BackButton>(8);
        builder.AddComponentParameter(9, "Label", Loc["sdd.back"]);
        builder.AddComponentParameter(10, "Href", "/sdd");
        builder.CloseComponent();
        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "style", "margin:0;font-size:1.15rem;font-weight:600");
        builder.AddContent(14, _analysis!.Name);
        builder.CloseElement();
        builder.OpenComponent<MediaButton>(16);
        builder.AddComponentParameter(17, "Method", MediaMethod.Sdd);
        builder.AddComponentParameter(18, "AnalysisId", Id);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sdd-tabs-wrap");
        // The captured ElementReference is only usable after this render has been applied, i.e.
        // from after-render code, not during BuildRenderTree.
        builder.AddElementReferenceCapture(22, element => _tabsWrap = element);
        builder.OpenComponent<DxTabs>(23);
        // Two-way binding by hand: the current index goes down as ActiveTabIndex and changes come
        // back through OnTabIndexChanged, which must update _activeTabIndex or the tab strip will
        // be reset on the next render.
        builder.AddComponentParameter(24, "ActiveTabIndex", _activeTabIndex);
        builder.AddComponentParameter(25, "ActiveTabIndexChanged",
            EventCallback.Factory.Create<int>(this, new Action<int>(OnTabIndexChanged)));
        // AllTabs keeps every tab page rendered, not only the active one, so the pages' markup
        // stays present while switching tabs.
        builder.AddComponentParameter(26, "RenderMode", TabsRenderMode.AllTabs);
        builder.AddComponentParameter(27, "CssClass", "sdd-dxtabs");
        // RenderTabPages is passed as the tab strip's child content and supplies the individual
        // tab pages.
        builder.AddAttribute(28, "ChildContent", (RenderFragment)RenderTabPages);
        builder.CloseComponent();

        // && binds tighter than ||, so the action bar shows either on the "snemanje" tab once
        // RecordingStarted is true, or on any tab whenever MultiView is true.
        if (_activeTab == "snemanje" && RecordingStarted || MultiView)
        {
            builder.OpenElement(1309, "div");
            builder.AddAttribute(1310, "class", "sdd-tab-actions");
            // Raw markup for an empty, aria-hidden span with a fixed id, so only one such anchor
            // should exist in the page at a time.
            builder.AddMarkupContent(1311, "<span id=\"sdd-colchooser-anchor\" class=\"sdd-colchooser-anchor\" aria-hidden=\"true\"></span>");
            builder.OpenElement(1312, "button");
            builder.AddAttribute(1313, "class", "sdd-tab-action");
            builder.AddAttribute(1314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowColumnChooser));
            builder.AddAttribute(1315, "title", Loc["sdd.colsTitle"]);
            builder.AddContent(1316, "☰");
            builder.OpenElement(1317, "span");
            builder.AddAttribute(1318, "class", "sdd-tab-action-text");
            builder.AddContent(1319, Loc["sdd.cols"]);
            builder.CloseElement();
            builder.CloseElement();

            // A null _activeSystem counts as zero, which hides the bin button; with 3 deleted
            // events the label comes from Loc.F("sdd.bin", 3).
            int binCount = _activeSystem?.DeletedEvents.Count ?? 0;
            if (binCount > 0)
            {
                builder.OpenElement(1320, "button");
                builder.AddAttribute(1321, "class", "sdd-tab-action");
                // Setting _recycleOpen is enough: the callback triggers a re-render and
                // RenderRecycleBin then draws the modal.
                builder.AddAttribute(1322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _recycleOpen = true));
                builder.AddAttribute(1323, "title", Loc["sdd.binBtnTitle"]);
                builder.AddMarkupContent(1324, "&#128465;");
                builder.OpenElement(1325, "span");
                builder.AddAttribute(1326, "class", "sdd-tab-action-text");
                builder.AddContent(1327, Loc.F("sdd.bin", binCount));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The pane column menu needs both its open flag and MultiView, so it stays hidden on
            // the recording-only path even if _paneColsOpen is true.
            if (_paneColsOpen && MultiView)
            {
                builder.OpenElement(1328, "div");
                builder.AddAttribute(1329, "class", "sdd-panecols-menu");
                builder.AddAttribute(1330, "role", "group");
                builder.AddAttribute(1331, "aria-label", Loc["sdd.paneColsAria"]);
                // Each option opens its own region, so only these outer numbers must be distinct;
                // they are spaced by 9 and later by 8, leaving room between them. Each lambda
                // writes straight back to its field, and the leading space separates the caption
                // from the checkbox.
                RenderPaneColumnOption(builder, 1332, _paneColDate, v => _paneColDate = v, " " + Loc["col.date"]);
                RenderPaneColumnOption(builder, 1341, _paneColTime, v => _paneColTime = v, " " + Loc["col.time"]);
                RenderPaneColumnOption(builder, 1350, _paneColAct, v => _paneColAct = v, " " + Loc["col.act"]);
                RenderPaneColumnOption(builder, 1359, _paneColNote, v => _paneColNote = v, " " + Loc["col.note"]);
                RenderPaneColumnOption(builder, 1368, _paneColIndex, v => _paneColIndex = v, " " + Loc["col.index"]);
                RenderPaneColumnOption(builder, 1377, _paneColL, v => _paneColL = v, " " + Loc["col.l"]);
                RenderPaneColumnOption(builder, 1386, _paneColConn, v => _paneColConn = v, " " + Loc["col.conn"]);
                RenderPaneColumnOption(builder, 1395, _paneColDur, v => _paneColDur = v, " " + Loc["col.dur"]);
                RenderPaneColumnOption(builder, 1404, _paneColExcl, v => _paneColExcl = v, " " + Loc["col.excl"]);
                // The M, B, A and V captions are literal letters and are not looked up in Loc.
                RenderPaneColumnOption(builder, 1413, _paneColM, v => _paneColM = v, " M");
                RenderPaneColumnOption(builder, 1421, _paneColB, v => _paneColB = v, " B");
                RenderPaneColumnOption(builder, 1429, _paneColA, v => _paneColA = v, " A");
                RenderPaneColumnOption(builder, 1437, _paneColV, v => _paneColV = v, " V");
                RenderPaneColumnOption(builder, 1445, _paneColCustom, v => _paneColCustom = v, " " + Loc["col.custom"]);
                builder.CloseElement();
            }
            // Closes the sdd-tab-actions div; the next CloseElement closes the sdd-tabs-wrap div
            // opened at the start of this method.
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one labeled checkbox. The region scopes sequence numbers 0 to 6 inside it, so this
    /// helper can be called many times from one parent as long as each call passes a different
    /// outer sequence.
    /// </summary>
    private void RenderPaneColumnOption(RenderTreeBuilder builder, int sequence, bool isChecked, Action<bool> setValue, string caption)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "sdd-panecol");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", isChecked);
        // Anything other than a boxed true, including null, is treated as unchecked.
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => setValue(e.Value is true)));
        builder.CloseElement();
        builder.AddContent(6, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderRecycleBin(RenderTreeBuilder builder)
    {
        // The bin needs both the open flag and an active system, since its list comes from
        // _activeSystem.DeletedEvents.
        if (!_recycleOpen || _activeSystem is null)
            return;

        var deleted = _activeSystem.DeletedEvents;
        builder.OpenElement(1453, "div");
        builder.AddAttribute(1454, "class", "sdd-modal-backdrop");
        // A click on the backdrop closes the bin through CloseRecycle.
        builder.AddAttribute(1455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecycle));
        builder.OpenElement(1456, "div");
        builder.AddAttribute(1457, "class", "sdd-modal sdd-recycle");
        // Stops clicks inside the dialog from bubbling to the backdrop, which would otherwise
        // close it on every click in the dialog.
        builder.AddEventStopPropagationAttribute(1458, "onclick", true);
        builder.OpenElement(1459, "div");
        builder.AddAttribute(1460, "class", "sdd-modal-title");
        builder.AddContent(1461, Loc.F("sdd.binTitle", deleted.Count));
        builder.CloseElement();

        // An empty bin shows a message in place of the list; the clear controls below are hidden
        // in that case as well.
        if (deleted.Count == 0)
        {
            builder.OpenElement(1462, "p");
            builder.AddAttribute(1463, "class", "sdd-modal-text");
            builder.AddContent(1464, Loc["sdd.binEmpty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(1465, "div");
            builder.AddAttribute(1466, "class", "sdd-recycle-list");
            // Newest deletions come first. Rows have no key, so the diff matches them by position.
            foreach (SddEvent ev in deleted.OrderByDescending(e => e.TimestampUtc))
            {
                // Copying the id into a per-row local means each row's restore and purge lambdas
                // act on that row's event only.
                var eventId = ev.Id;
                builder.OpenElement(1467, "div");
                builder.AddAttribute(1468, "class", "sdd-recycle-row");
                builder.OpenElement(1469, "span");
                builder.AddAttribute(1470, "class", "num-mono");
                // ToLocalTime uses the time zone of the process running the component, and the
                // format is day.month.year with a 24-hour clock.
                builder.AddContent(1471, ev.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                builder.CloseElement();
                builder.OpenElement(1473, "span");
                builder.AddAttribute(1474, "class", "sdd-recycle-act");
                builder.AddContent(1475, ActivityName(ev.ActivityId));
                builder.CloseElement();
                builder.OpenElement(1477, "span");
                builder.AddAttribute(1478, "class", "num-mono");
                builder.AddAttribute(1479, "title", Loc["col.index"]);
                builder.AddContent(1480, ev.Index);
                builder.CloseElement();
                builder.OpenElement(1482, "span");
                builder.AddAttribute(1483, "style", "flex:1 1 140px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
                builder.AddAttribute(1484, "title", ev.Description);
                builder.AddContent(1485, ev.Description);
                builder.CloseElement();
                builder.OpenElement(1487, "button");
                builder.AddAttribute(1488, "class", "mma-btn");
                builder.AddAttribute(1489, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreFromRecycle(eventId)));
                builder.AddContent(1490, Loc["sdd.restore"]);
                builder.CloseElement();
                builder.OpenElement(1492, "button");
                builder.AddAttribute(1493, "class", "mma-btn sdd-del-btn");
                builder.AddAttribute(1494, "title", Loc["sdd.purge"]);
                builder.AddAttribute(1495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PurgeFromRecycle(eventId)));
                builder.AddMarkupContent(1496, "&#128465;");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(1497, "div");
        builder.AddAttribute(1498, "class", "sdd-modal-actions");
        // Clearing takes two clicks: the first sets _confirmClearBin and swaps the button for a
        // question with No and Yes, No resets the flag, and only Yes calls ClearRecycleBin.
        if (deleted.Count > 0)
        {
            if (!_confirmClearBin)
            {
                builder.OpenElement(1499, "button");
                builder.AddAttribute(1500, "class", "mma-btn sdd-clear-btn");
                builder.AddAttribute(1501, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmClearBin = true));
                builder.AddContent(1502, Loc["sdd.binClear"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(1503, "span");
                builder.AddAttribute(1504, "class", "sdd-clear-confirm");
                builder.AddContent(1505, Loc["sdd.binClearQ"]);
                builder.CloseElement();
                builder.OpenElement(1507, "button");
                builder.AddAttribute(1508, "class", "mma-btn");
                builder.AddAttribute(1509, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmClearBin = false));
                builder.AddContent(1510, Loc["sdd.no"]);
                builder.CloseElement();
                builder.OpenElement(1512, "button");
                builder.AddAttribute(1513, "class", "mma-btn mma-btn-primary");
                builder.AddAttribute(1514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearRecycleBin));
                builder.AddContent(1515, Loc["sdd.yesClear"]);
                builder.CloseElement();
            }
        }
        // The close button is rendered whether or not the bin has items.
        builder.OpenElement(1516, "button");
        builder.AddAttribute(1517, "class", "mma-btn");
        builder.AddAttribute(1518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecycle));
        builder.AddContent(1519, Loc["sdd.close"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Stays open while any event ids are pending. This backdrop has no click handler, so it closes
    /// only through the buttons or the key handler.
    /// </summary>
    private void RenderDeleteEventsDialog(RenderTreeBuilder builder)
    {
        if (_pendingDeleteIds.Count == 0)
            return;

        // The count picks the wording: one id uses the singular texts, while 3 ids use the plural
        // title and Loc.F("sdd.delTextN", 3).
        bool many = _pendingDeleteIds.Count > 1;
        builder.OpenElement(1520, "div");
        builder.AddAttribute(1521, "class", "sdd-modal-backdrop");
        builder.OpenElement(1522, "div");
        builder.AddAttribute(1523, "class", "sdd-modal");
        // Keydown events from focused children, such as the confirm button, bubble up to this
        // handler on the dialog container.
        builder.AddAttribute(1524, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, new Action<KeyboardEventArgs>(OnDeleteModalKey)));
        builder.OpenElement(1525, "div");
        builder.AddAttribute(1526, "class", "sdd-modal-title");
        builder.AddContent(1527, many ? Loc["sdd.delTitleN"] : Loc["sdd.delTitle1"]);
        builder.CloseElement();
        builder.OpenElement(1529, "p");
        builder.AddAttribute(1530, "class", "sdd-modal-text");
        builder.AddContent(1531, many ? Loc.F("sdd.delTextN", _pendingDeleteIds.Count) : Loc["sdd.delText1"]);
        // A space joins the count sentence and the sdd.delBin sentence inside the same paragraph.
        builder.AddContent(1532, " ");
        builder.AddContent(1533, Loc["sdd.delBin"]);
        builder.CloseElement();
        builder.OpenElement(1535, "div");
        builder.AddAttribute(1536, "class", "sdd-modal-actions");
        builder.OpenElement(1537, "button");
        builder.AddAttribute(1538, "class", "mma-btn");
        builder.AddAttribute(1539, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
        builder.AddContent(1540, Loc["sdd.cancel"]);
        builder.CloseElement();
        builder.OpenElement(1542, "button");
        builder.AddAttribute(1543, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(1544, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeletePending));
        // The reference to the confirm button is kept in _deleteConfirmBtn.
        builder.AddElementReferenceCapture(1545, element => _deleteConfirmBtn = element);
        builder.AddContent(1546, Loc["sdd.del"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The pattern both null-checks and unwraps _renameActId. If the activity is no longer in the
    /// list, nothing renders even though _renameActId stays set.
    /// </summary>
    private void RenderRenameActivityDialog(RenderTreeBuilder builder)
    {
        if (_renameActId is not Guid renameId || !_analysis!.Activities.Any(a => a.Id == renameId))
            return;

        builder.OpenElement(1547, "div");
        builder.AddAttribute(1548, "class", "sdd-modal-backdrop");
        builder.OpenElement(1549, "div");
        builder.AddAttribute(1550, "class", "sdd-modal");
        // Enter confirms and Escape cancels; other keys fall through to the input as usual.
        builder.AddAttribute(1551, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
        {
            if (e.Key == "Enter") ConfirmRenameActivity();
            else if (e.Key == "Escape") CancelRenameActivity();
        }));
        builder.OpenElement(1552, "div");
        builder.AddAttribute(1553, "class", "sdd-modal-title");
        builder.AddContent(1554, Loc["act.renameTitle"]);
        builder.CloseElement();
        builder.OpenElement(1556, "input");
        builder.AddAttribute(1557, "type", "text");
        builder.AddAttribute(1558, "class", "mma-input");
        builder.AddAttribute(1559, "style", "width:100%");
        // value is written one way and oninput stores each keystroke in _renameActName, so the
        // confirm button's disabled state updates while the user types; a null value is stored as
        // an empty string.
        builder.AddAttribute(1560, "value", _renameActName);
        builder.AddAttribute(1561, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _renameActName = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(1563, "div");
        builder.AddAttribute(1564, "class", "sdd-modal-actions");
        builder.OpenElement(1565, "button");
        builder.AddAttribute(1566, "class", "mma-btn");
        builder.AddAttribute(1567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRenameActivity));
        builder.AddContent(1568, Loc["sdd.cancel"]);
        builder.CloseElement();
        builder.OpenElement(1570, "button");
        builder.AddAttribute(1571, "class", "mma-btn mma-btn-primary");
        // Blank or whitespace-only names disable the confirm button.
        builder.AddAttribute(1572, "disabled", string.IsNullOrWhiteSpace(_renameActName));
        builder.AddAttribute(1573, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRenameActivity));
        builder.AddContent(1574, Loc["act.rename"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders only when _deleteActId is set and still matches an activity in the analysis.
    /// </summary>
    private void RenderDeleteActivityDialog(RenderTreeBuilder builder)
    {
        if (_deleteActId is not Guid deleteId)
            return;

        SddActivity? activity = _analysis!.Activities.FirstOrDefault(a => a.Id == deleteId);
        if (activity is null)
            return;

        // A usage count above zero switches to the text that names the activity and the count,
        // e.g. Loc.F("act.delTextUsed", name, 5); with zero only the name is shown.
        int usage = ActivityUsageCount(deleteId);
        builder.OpenElement(1575, "div");
        builder.AddAttribute(1576, "class", "sdd-modal-backdrop");
        builder.OpenElement(1577, "div");
        builder.AddAttribute(1578, "class", "sdd-modal");
        builder.OpenElement(1579, "div");
        builder.AddAttribute(1580, "class", "sdd-modal-title");
        builder.AddContent(1581, Loc["act.delTitle"]);
        builder.CloseElement();
        builder.OpenElement(1583, "p");
        builder.AddAttribute(1584, "class", "sdd-modal-text");
        builder.AddContent(1585, usage > 0
            ? Loc.F("act.delTextUsed", activity.Name, usage)
            : Loc.F("act.delText", activity.Name));
        builder.CloseElement();
        builder.OpenElement(1587, "div");
        builder.AddAttribute(1588, "class", "sdd-modal-actions");
        builder.OpenElement(1589, "button");
        builder.AddAttribute(1590, "class", "mma-btn");
        // Cancel clears _deleteActId directly, and the next render drops the dialog.
        builder.AddAttribute(1591, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteActId = null));
        builder.AddContent(1592, Loc["sdd.cancel"]);
        builder.CloseElement();
        builder.OpenElement(1594, "button");
        builder.AddAttribute(1595, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(1596, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteActivity));
        builder.AddContent(1597, Loc["sdd.del"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
