/*
 * Shows one KIM assessment in tabs (header data, screening, methods, results, measures, signatures
 * and, with ShowMedia, media) and sends each user change back to the store. Content changes pass
 * through Edit. It re-fetches the assessment. An unsigned assessment is changed, saved and
 * re-scored at once. For a signed one, the change is first tried on a throwaway copy, and if its
 * serialized form would differ, it is parked in _signedEdit until a confirmation dialog clears the
 * signatures and saves. Signature changes skip that check through EditSignatures. _a and _results
 * are replaced together after each fetch or write, and a RefreshGate reloads the view on store
 * events while no confirmation dialog is open.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Auth;
using Soltelix.Core.Kim;
using Soltelix.Core.Media;
using CyteMex.UI.Services;
using CyteMex.UI.Components.Kim;

namespace CyteMex.UI.Components;

/// <summary>
/// Handläggning av en KIM-bedömning: data, screening, metoder, resultat,
/// åtgärder, signaturer och media.
/// </summary>
[Route("/kim/{Id:guid}")]
public class KimAssessmentView : ComponentBase, IDisposable
{
    /// <summary>
    /// Route parameter. When it changes to another assessment while the component stays alive,
    /// OnParametersSet resets tab, open forms and pending dialogs before loading; the same Id is
    /// handed to the media button, the gallery and the refresh gate.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// Read and write access to assessments: Fetch reads through GetAssessment, Write saves through
    /// Save, and SignAsync reads the store directly to check a new signature.
    /// </summary>
    [Inject] private IKimStore Store { get; set; } = default!;
    /// <summary>
    /// Supplies the current user for the module check in Fetch, the preference key, the signer's id
    /// and SignerName; each of these uses copes with a null user.
    /// </summary>
    [Inject] private AuthState State { get; set; } = default!;
    /// <summary>
    /// Only handed on to the RefreshGate built in OnInitialized.
    /// </summary>
    [Inject] private StoreEvents Events { get; set; } = default!;
    /// <summary>
    /// Localized texts; its Changed event is subscribed in OnInitialized and released in Dispose so
    /// the view re-renders when the language switches.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = default!;
    /// <summary>
    /// Per-user key-value preferences, used only for the score panel's on/off setting under
    /// PanelPrefKey.
    /// </summary>
    [Inject] private IGridLayoutStore Prefs { get; set; } = default!;

    /// <summary>Nyckeln för sammanfattningsfönstrets av/på-inställning.</summary>
    private const string PanelPrefKey = "kim.gauge-panel";

    /// <summary>Visar huvudet med tillbaka-knapp, titel och mediaknapp.</summary>
    [Parameter] public bool ShowHead { get; set; } = true;
    /// <summary>Visar mediaknappen och mediefliken.</summary>
    [Parameter] public bool ShowMedia { get; set; } = true;
    /// <summary>
    /// Target of both back buttons, the one in the head and the one shown when nothing could be
    /// loaded.
    /// </summary>
    [Parameter] public string BackHref { get; set; } = "/kim";
    /// <summary>Sant när sammanfattningsfönstret är avslaget.</summary>
    private bool _panelOff;

    /// <summary>
    /// The assessment as last fetched from the store. Null when nothing could be loaded, whether
    /// the id is unknown or the module is disabled; the render then shows only the back button and
    /// the not-found text, and Edit, AskRemove and the other handlers return early.
    /// </summary>
    private KimAssessment? _a;
    /// <summary>
    /// Scores computed from _a by KimScoring.Score, replaced whenever _a is. It starts as an empty
    /// result set so Outcome, StateOf and StatusText have something to search before the first
    /// load.
    /// </summary>
    private KimResults _results = new(Array.Empty<KimMethodOutcome>());
    /// <summary>
    /// Key of the selected tab, compared as a plain string with the data-tab values; a value not
    /// handled by an earlier branch of the render falls through to the media branch.
    /// </summary>
    private string _tab = "data";
    /// <summary>
    /// Method waiting for removal confirmation. Non-null shows the removal dialog and makes the
    /// refresh gate's predicate false.
    /// </summary>
    private KimMethod? _removeAsk;
    /// <summary>
    /// True while the screening-removal dialog is shown; also part of the gate's predicate.
    /// </summary>
    private bool _removeScreeningAsk;
    /// <summary>
    /// Id the current view state belongs to, compared in OnParametersSet to tell a new assessment
    /// from a plain parameter update.
    /// </summary>
    private Guid _loadedId;

    /// <summary>
    /// Created in OnInitialized, told after each render that the view has settled, and disposed
    /// with the component.
    /// </summary>
    private RefreshGate? _gate;

    /// <summary>Metoden vars formulär är öppet.</summary>
    private KimMethod? _open;

    /// <summary>
    /// Builds the page: a not-found block when _a is null, otherwise one shell holding the optional
    /// head, the signed banner, the tab strip, the selected tab's content, the floating score panel
    /// and whichever confirmation dialogs are open. Every value is read from _a, _results and the
    /// view flags, so handlers only change those fields and the next render follows.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Reached when Fetch returned null at load or a later Refresh cleared the view; nothing
        // else is built and the method returns right after.
        if (_a is null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "mma-container");
            __builder.AddAttribute(2, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.BackButton>(3);
            __builder.AddComponentParameter(4, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Loc["kim.back"]));
            __builder.AddComponentParameter(5, "Href", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(BackHref));
            __builder.CloseComponent();

            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.OpenElement(7, "p");
            __builder.AddAttribute(8, "class", "kim-notfound");
            __builder.AddAttribute(9, "b-2w1yrbjcd1");
            __builder.AddContent(10, Loc["kim.notFound"]);
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "sdd-shell kim-shell");
        __builder.AddAttribute(13, "b-2w1yrbjcd1");
        // ShowHead and ShowMedia let a host embed this view without its own head or media parts.
        if (ShowHead)
        {
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "kim-head");
            __builder.AddAttribute(16, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.BackButton>(17);
            __builder.AddComponentParameter(18, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Loc["kim.back"]));
            __builder.AddComponentParameter(19, "Href", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(BackHref));
            __builder.CloseComponent();

            __builder.AddMarkupContent(20, "\r\n            ");
            __builder.OpenElement(21, "h2");
            __builder.AddAttribute(22, "class", "kim-title");
            __builder.AddAttribute(23, "b-2w1yrbjcd1");
            // The title follows _a.Name, which only changes through OnName, so a blank entry never
            // empties it.
            __builder.AddContent(24, _a.Name);
            __builder.CloseElement();
            if (ShowMedia)
            {
                // The media button is tied to this assessment through MediaMethod.Kim and the
                // route Id, not through _a, so it does not depend on the loaded copy.
                __builder.OpenComponent<CyteMex.UI.Components.MediaButton>(25);
                __builder.AddComponentParameter(26, "Method", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Media.MediaMethod>(Soltelix.Core.Media.MediaMethod.Kim));
                __builder.AddComponentParameter(27, "AnalysisId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Id));
                __builder.CloseComponent();
            }

            __builder.CloseElement();
        }

        // Only a banner; the fields stay editable, and changes to a signed assessment are caught
        // later in Edit.
        if (_a.IsSigned)
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "kim-signed-banner");
            __builder.AddAttribute(30, "role", "status");
            __builder.AddAttribute(31, "b-2w1yrbjcd1");
            __builder.AddContent(32, Loc["kim.sign.banner"]);
            __builder.CloseElement();
        }

        __builder.OpenElement(33, "div");
        __builder.AddAttribute(34, "class", "mma-chip-row kim-tabs");
        __builder.AddAttribute(35, "role", "tablist");
        __builder.AddAttribute(36, "b-2w1yrbjcd1");
        __builder.OpenElement(37, "button");
        __builder.AddAttribute(38, "type", "button");
        __builder.AddAttribute(39, "role", "tab");
        __builder.AddAttribute(40, "data-tab", "data");
        // Selected turns the active state into the strings "true"/"false" that aria-selected
        // needs.
        __builder.AddAttribute(41, "aria-selected", Selected("data"));
        // On the data tab this gives "mma-chip kim-tab active"; on other tabs the class ends in a
        // trailing space, which the class list ignores.
        __builder.AddAttribute(42, "class", "mma-chip kim-tab " + (_tab == "data" ? "active" : ""));
        // Switching tabs only sets _tab; nothing is fetched or saved, and the open method form and
        // load-row editor state are kept for when the methods tab is chosen again.
        __builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "data"));
        __builder.AddAttribute(44, "b-2w1yrbjcd1");
        __builder.AddContent(45, Loc["kim.tabData"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n        ");
        __builder.OpenElement(47, "button");
        __builder.AddAttribute(48, "type", "button");
        __builder.AddAttribute(49, "role", "tab");
        __builder.AddAttribute(50, "data-tab", "screening");
        __builder.AddAttribute(51, "aria-selected", Selected("screening"));
        __builder.AddAttribute(52, "class", "mma-chip kim-tab " + (_tab == "screening" ? "active" : ""));
        __builder.AddAttribute(53, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "screening"));
        __builder.AddAttribute(54, "b-2w1yrbjcd1");
        __builder.AddContent(55, Loc["kim.tabScreening"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\r\n        ");
        __builder.OpenElement(57, "button");
        __builder.AddAttribute(58, "type", "button");
        __builder.AddAttribute(59, "role", "tab");
        __builder.AddAttribute(60, "data-tab", "methods");
        __builder.AddAttribute(61, "aria-selected", Selected("methods"));
        __builder.AddAttribute(62, "class", "mma-chip kim-tab " + (_tab == "methods" ? "active" : ""));
        __builder.AddAttribute(63, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "methods"));
        __builder.AddAttribute(64, "b-2w1yrbjcd1");
        __builder.AddContent(65, Loc["kim.tabMethods"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\r\n        ");
        __builder.OpenElement(67, "button");
        __builder.AddAttribute(68, "type", "button");
        __builder.AddAttribute(69, "role", "tab");
        __builder.AddAttribute(70, "data-tab", "results");
        __builder.AddAttribute(71, "aria-selected", Selected("results"));
        __builder.AddAttribute(72, "class", "mma-chip kim-tab " + (_tab == "results" ? "active" : ""));
        __builder.AddAttribute(73, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "results"));
        __builder.AddAttribute(74, "b-2w1yrbjcd1");
        __builder.AddContent(75, Loc["kim.tabResults"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\r\n        ");
        __builder.OpenElement(77, "button");
        __builder.AddAttribute(78, "type", "button");
        __builder.AddAttribute(79, "role", "tab");
        __builder.AddAttribute(80, "data-tab", "measures");
        __builder.AddAttribute(81, "aria-selected", Selected("measures"));
        __builder.AddAttribute(82, "class", "mma-chip kim-tab " + (_tab == "measures" ? "active" : ""));
        __builder.AddAttribute(83, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "measures"));
        __builder.AddAttribute(84, "b-2w1yrbjcd1");
        __builder.AddContent(85, Loc["kim.tabMeasures"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(86, "\r\n        ");
        __builder.OpenElement(87, "button");
        __builder.AddAttribute(88, "type", "button");
        __builder.AddAttribute(89, "role", "tab");
        __builder.AddAttribute(90, "data-tab", "signatures");
        __builder.AddAttribute(91, "aria-selected", Selected("signatures"));
        __builder.AddAttribute(92, "class", "mma-chip kim-tab " + (_tab == "signatures" ? "active" : ""));
        __builder.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "signatures"));
        __builder.AddAttribute(94, "b-2w1yrbjcd1");
        __builder.AddContent(95, Loc["kim.tabSignatures"]);
        __builder.CloseElement();
        // The media tab button exists only with ShowMedia; the content branch below checks the
        // same flag.
        if (ShowMedia)
        {
            __builder.OpenElement(96, "button");
            __builder.AddAttribute(97, "type", "button");
            __builder.AddAttribute(98, "role", "tab");
            __builder.AddAttribute(99, "data-tab", "media");
            __builder.AddAttribute(100, "aria-selected", Selected("media"));
            __builder.AddAttribute(101, "class", "mma-chip kim-tab " + (_tab == "media" ? "active" : ""));
            __builder.AddAttribute(102, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "media"));
            __builder.AddAttribute(103, "b-2w1yrbjcd1");
            __builder.AddContent(104, Loc["media.gallery"]);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        // Header fields. Each input is bound on change, so one Edit, with its re-fetch and save,
        // runs per committed field rather than per keystroke.
        if (_tab == "data")
        {
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "class", "mma-card kim-form");
            __builder.AddAttribute(107, "b-2w1yrbjcd1");
            __builder.OpenElement(108, "label");
            __builder.AddAttribute(109, "class", "kim-field kim-field-wide");
            __builder.AddAttribute(110, "b-2w1yrbjcd1");
            __builder.OpenElement(111, "span");
            __builder.AddAttribute(112, "b-2w1yrbjcd1");
            __builder.AddContent(113, Loc["kim.name"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(114, "\r\n                ");
            __builder.OpenElement(115, "input");
            __builder.AddAttribute(116, "id", "kim-name");
            __builder.AddAttribute(117, "class", "mma-input");
            __builder.AddAttribute(118, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Name));
            // The name goes through OnName instead of Edit directly, so trimming and the ignoring
            // of an empty name happen before anything is saved.
            __builder.AddAttribute(119, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => OnName(__value), _a.Name), _a.Name, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(120, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(121, "\r\n            ");
            __builder.OpenElement(122, "label");
            __builder.AddAttribute(123, "class", "kim-field");
            __builder.AddAttribute(124, "b-2w1yrbjcd1");
            __builder.OpenElement(125, "span");
            __builder.AddAttribute(126, "b-2w1yrbjcd1");
            __builder.AddContent(127, Loc["kim.header.date"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(128, "\r\n                ");
            __builder.OpenElement(129, "input");
            __builder.AddAttribute(130, "id", "kim-h-date");
            __builder.AddAttribute(131, "type", "date");
            __builder.AddAttribute(132, "class", "mma-input");
            // Formatted as yyyy-MM-dd in the invariant culture, the format the date input
            // exchanges; a cleared field binds as null on Header.Date.
            __builder.AddAttribute(133, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddAttribute(134, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.Nullable<System.DateTime>>(__value => Edit(a => a.Header.Date = __value), _a.Header.Date), _a.Header.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(135, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\r\n            ");
            __builder.OpenElement(137, "label");
            __builder.AddAttribute(138, "class", "kim-field");
            __builder.AddAttribute(139, "b-2w1yrbjcd1");
            __builder.OpenElement(140, "span");
            __builder.AddAttribute(141, "b-2w1yrbjcd1");
            __builder.AddContent(142, Loc["kim.header.shift"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(143, "\r\n                ");
            __builder.OpenElement(144, "input");
            __builder.AddAttribute(145, "id", "kim-h-shift");
            __builder.AddAttribute(146, "class", "mma-input");
            __builder.AddAttribute(147, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Shift));
            // Text trims the value and turns null into an empty string before it is stored;
            // business unit, department, workplace, product, description and comment below do the
            // same.
            __builder.AddAttribute(148, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Shift = Text(__value)), _a.Header.Shift), _a.Header.Shift, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(149, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(150, "\r\n            ");
            __builder.OpenElement(151, "label");
            __builder.AddAttribute(152, "class", "kim-field");
            __builder.AddAttribute(153, "b-2w1yrbjcd1");
            __builder.OpenElement(154, "span");
            __builder.AddAttribute(155, "b-2w1yrbjcd1");
            __builder.AddContent(156, Loc["kim.header.businessUnit"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(157, "\r\n                ");
            __builder.OpenElement(158, "input");
            __builder.AddAttribute(159, "id", "kim-h-businessUnit");
            __builder.AddAttribute(160, "class", "mma-input");
            __builder.AddAttribute(161, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.BusinessUnit));
            __builder.AddAttribute(162, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.BusinessUnit = Text(__value)), _a.Header.BusinessUnit), _a.Header.BusinessUnit, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(163, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(164, "\r\n            ");
            __builder.OpenElement(165, "label");
            __builder.AddAttribute(166, "class", "kim-field");
            __builder.AddAttribute(167, "b-2w1yrbjcd1");
            __builder.OpenElement(168, "span");
            __builder.AddAttribute(169, "b-2w1yrbjcd1");
            __builder.AddContent(170, Loc["kim.header.department"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(171, "\r\n                ");
            __builder.OpenElement(172, "input");
            __builder.AddAttribute(173, "id", "kim-h-department");
            __builder.AddAttribute(174, "class", "mma-input");
            __builder.AddAttribute(175, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Department));
            __builder.AddAttribute(176, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Department = Text(__value)), _a.Header.Department), _a.Header.Department, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(177, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(178, "\r\n            ");
            __builder.OpenElement(179, "label");
            __builder.AddAttribute(180, "class", "kim-field");
            __builder.AddAttribute(181, "b-2w1yrbjcd1");
            __builder.OpenElement(182, "span");
            __builder.AddAttribute(183, "b-2w1yrbjcd1");
            __builder.AddContent(184, Loc["kim.header.workplace"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(185, "\r\n                ");
            __builder.OpenElement(186, "input");
            __builder.AddAttribute(187, "id", "kim-h-workplace");
            __builder.AddAttribute(188, "class", "mma-input");
            __builder.AddAttribute(189, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Workplace));
            __builder.AddAttribute(190, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Workplace = Text(__value)), _a.Header.Workplace), _a.Header.Workplace, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(191, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(192, "\r\n            ");
            __builder.OpenElement(193, "label");
            __builder.AddAttribute(194, "class", "kim-field");
            __builder.AddAttribute(195, "b-2w1yrbjcd1");
            __builder.OpenElement(196, "span");
            __builder.AddAttribute(197, "b-2w1yrbjcd1");
            __builder.AddContent(198, Loc["kim.header.product"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(199, "\r\n                ");
            __builder.OpenElement(200, "input");
            __builder.AddAttribute(201, "id", "kim-h-product");
            __builder.AddAttribute(202, "class", "mma-input");
            __builder.AddAttribute(203, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Product));
            __builder.AddAttribute(204, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Product = Text(__value)), _a.Header.Product), _a.Header.Product, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(205, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(206, "\r\n            ");
            __builder.OpenElement(207, "label");
            __builder.AddAttribute(208, "class", "kim-field");
            __builder.AddAttribute(209, "b-2w1yrbjcd1");
            __builder.OpenElement(210, "span");
            __builder.AddAttribute(211, "b-2w1yrbjcd1");
            __builder.AddContent(212, Loc["kim.header.taskDuration"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(213, "\r\n                ");
            __builder.OpenElement(214, "input");
            __builder.AddAttribute(215, "id", "kim-h-taskDuration");
            __builder.AddAttribute(216, "type", "number");
            __builder.AddAttribute(217, "min", "0");
            // The 0–1440 range here only guides the browser; Minutes applies the same ceiling to
            // whatever text arrives.
            __builder.AddAttribute(218, "max", "1440");
            __builder.AddAttribute(219, "inputmode", "numeric");
            __builder.AddAttribute(220, "class", "mma-input");
            // Shown as whole minutes through MinutesText and written back through Minutes, so a
            // stored 2.5 hours shows as "150", and typing "150" stores 150 minutes.
            __builder.AddAttribute(221, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(MinutesText(_a.Header.TaskDuration), System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddAttribute(222, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.TaskDuration = Minutes(__value)), MinutesText(_a.Header.TaskDuration)), MinutesText(_a.Header.TaskDuration), System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(223, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(224, "\r\n            ");
            __builder.OpenElement(225, "label");
            __builder.AddAttribute(226, "class", "kim-field");
            __builder.AddAttribute(227, "b-2w1yrbjcd1");
            __builder.OpenElement(228, "span");
            __builder.AddAttribute(229, "b-2w1yrbjcd1");
            __builder.AddContent(230, Loc["kim.header.shiftDuration"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(231, "\r\n                ");
            __builder.OpenElement(232, "input");
            __builder.AddAttribute(233, "id", "kim-h-shiftDuration");
            __builder.AddAttribute(234, "type", "number");
            __builder.AddAttribute(235, "min", "0");
            __builder.AddAttribute(236, "max", "1440");
            __builder.AddAttribute(237, "inputmode", "numeric");
            __builder.AddAttribute(238, "class", "mma-input");
            __builder.AddAttribute(239, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(MinutesText(_a.Header.ShiftDuration), System.Globalization.CultureInfo.InvariantCulture));
            // Shift duration uses the same minute conversion in both directions as task duration.
            __builder.AddAttribute(240, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.ShiftDuration = Minutes(__value)), MinutesText(_a.Header.ShiftDuration)), MinutesText(_a.Header.ShiftDuration), System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(241, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(242, "\r\n            ");
            __builder.OpenElement(243, "label");
            __builder.AddAttribute(244, "class", "kim-field kim-field-wide");
            __builder.AddAttribute(245, "b-2w1yrbjcd1");
            __builder.OpenElement(246, "span");
            __builder.AddAttribute(247, "b-2w1yrbjcd1");
            __builder.AddContent(248, Loc["kim.header.description"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(249, "\r\n                ");
            __builder.OpenElement(250, "textarea");
            __builder.AddAttribute(251, "id", "kim-h-description");
            __builder.AddAttribute(252, "class", "mma-input kim-area");
            __builder.AddAttribute(253, "rows", "3");
            __builder.AddAttribute(254, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Description));
            __builder.AddAttribute(255, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Description = Text(__value)), _a.Header.Description), _a.Header.Description, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(256, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(257, "\r\n            ");
            __builder.OpenElement(258, "label");
            __builder.AddAttribute(259, "class", "kim-field kim-field-wide");
            __builder.AddAttribute(260, "b-2w1yrbjcd1");
            __builder.OpenElement(261, "span");
            __builder.AddAttribute(262, "b-2w1yrbjcd1");
            __builder.AddContent(263, Loc["kim.header.comment"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(264, "\r\n                ");
            __builder.OpenElement(265, "textarea");
            __builder.AddAttribute(266, "id", "kim-h-comment");
            __builder.AddAttribute(267, "class", "mma-input kim-area");
            __builder.AddAttribute(268, "rows", "3");
            __builder.AddAttribute(269, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_a.Header.Comment));
            __builder.AddAttribute(270, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value => Edit(a => a.Header.Comment = Text(__value)), _a.Header.Comment), _a.Header.Comment, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(271, "b-2w1yrbjcd1");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (_tab == "screening")
        {
            __builder.OpenElement(272, "div");
            __builder.AddAttribute(273, "class", "mma-card");
            __builder.AddAttribute(274, "b-2w1yrbjcd1");
            // With a screening present, its form and a remove button are shown; without one, a
            // hint and a start button that adds one through Edit.
            if (_a.Screening is { } screen)
            {
                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimScreeningForm>(275);
                __builder.AddComponentParameter(276, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimScreening>(screen));
                // The form sends changes as actions; EditScreening applies them to a freshly
                // fetched copy inside Edit, not to the instance passed as Value.
                __builder.AddComponentParameter(277, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimScreening>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimScreening>>(this, EditScreening)));
                // A plain Func rather than an EventCallback, so the form can ask synchronously
                // whether a method is already in the assessment; it answers false once _a is null.
                __builder.AddComponentParameter(278, "IsPresent", (object)new System.Func<Soltelix.Core.Kim.KimMethod, System.Boolean>(m => _a?.Has(m) ?? false));
                // Adds a blank method without opening its form, unlike the add button on the
                // methods tab.
                __builder.AddComponentParameter(279, "OnAddMethod", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Soltelix.Core.Kim.KimMethod>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Soltelix.Core.Kim.KimMethod>(this, AddFromScreening)));
                // Which screening section is open is kept here and handed back, so it is restored
                // when the form is built anew, for example after leaving and re-entering the tab;
                // removing the screening resets it to null.
                __builder.AddComponentParameter(280, "InitialOpen", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<Soltelix.Core.Kim.KimMethod>>(_screenOpen));
                __builder.AddComponentParameter(281, "OpenChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Nullable<Soltelix.Core.Kim.KimMethod>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<Soltelix.Core.Kim.KimMethod>>(this, m => _screenOpen = m)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(282, "\r\n                ");
                __builder.OpenElement(283, "div");
                __builder.AddAttribute(284, "class", "kim-screening-foot");
                __builder.AddAttribute(285, "b-2w1yrbjcd1");
                __builder.OpenElement(286, "button");
                __builder.AddAttribute(287, "type", "button");
                __builder.AddAttribute(288, "class", "mma-btn kim-screening-remove");
                // AskRemoveScreening re-fetches first and only asks when the stored screening has
                // values.
                __builder.AddAttribute(289, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AskRemoveScreening));
                __builder.AddAttribute(290, "b-2w1yrbjcd1");
                __builder.AddContent(291, Loc["kim.screening.remove"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(292, "p");
                __builder.AddAttribute(293, "class", "mma-empty-hint kim-screening-hint");
                __builder.AddAttribute(294, "b-2w1yrbjcd1");
                __builder.AddContent(295, Loc["kim.screening.startHint"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(296, "\r\n                ");
                __builder.OpenElement(297, "button");
                __builder.AddAttribute(298, "type", "button");
                __builder.AddAttribute(299, "class", "mma-btn mma-btn-primary kim-screening-start");
                // Starting a screening is an ordinary edit, so on a signed assessment it can raise
                // the signed-edit warning.
                __builder.AddAttribute(300, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Edit(a => a.AddScreening())));
                __builder.AddAttribute(301, "b-2w1yrbjcd1");
                __builder.AddContent(302, Loc["kim.screening.start"]);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        else if (_tab == "methods")
        {
            __builder.OpenElement(303, "div");
            __builder.AddAttribute(304, "class", "mma-card");
            __builder.AddAttribute(305, "b-2w1yrbjcd1");
            __builder.OpenElement(306, "p");
            __builder.AddAttribute(307, "class", "mma-empty-hint");
            __builder.AddAttribute(308, "b-2w1yrbjcd1");
            __builder.AddContent(309, Loc["kim.methods.hint"]);
            __builder.CloseElement();
            // Every value of KimMethod gets a row in declaration order, present or not; present
            // ones get status, open and remove buttons, absent ones an add button.
            foreach (KimMethod m in Enum.GetValues<KimMethod>())
            {
                KimMethod method = m;
                // A form counts as open only while its method is also present, so a stale _open
                // never shows a form, even before CloseGoneForm clears it.
                bool open = _open == method && _a.Has(m);
                __builder.OpenElement(310, "div");
                // Presence is read from _a on each render, so a row changes as soon as _a is
                // replaced.
                __builder.AddAttribute(311, "class", "kim-method " + (_a.Has(m) ? "kim-method-on" : ""));
                __builder.AddAttribute(312, "data-method", (object)m);
                __builder.AddAttribute(313, "b-2w1yrbjcd1");
                __builder.OpenElement(314, "div");
                __builder.AddAttribute(315, "class", "kim-method-head");
                __builder.AddAttribute(316, "b-2w1yrbjcd1");
                __builder.OpenElement(317, "span");
                __builder.AddAttribute(318, "class", "kim-method-name");
                __builder.AddAttribute(319, "b-2w1yrbjcd1");
                __builder.AddContent(320, Loc[TitleKey(m)]);
                __builder.CloseElement();
                if (_a.Has(m))
                {
                    __builder.OpenElement(321, "span");
                    __builder.AddAttribute(322, "class", "kim-method-status");
                    // data-state is the lower-cased outcome state, for example Incomplete gives
                    // "incomplete"; a method without an outcome shows "blank" through StateOf.
                    __builder.AddAttribute(323, "data-state", StateOf(m).ToString().ToLowerInvariant());
                    __builder.AddAttribute(324, "b-2w1yrbjcd1");
                    // StatusText shows the men/women points when scored and a localized state word
                    // otherwise.
                    __builder.AddContent(325, StatusText(m));
                    __builder.CloseElement();
                    // The same label serves as visible text and as the start of the aria-label,
                    // which adds the method title after a dash.
                    string label = Loc[open ? "kim.methods.close" : "kim.methods.open"];
                    __builder.OpenElement(326, "button");
                    __builder.AddAttribute(327, "type", "button");
                    __builder.AddAttribute(328, "class", "mma-btn mma-btn-primary kim-method-open");
                    __builder.AddAttribute(329, "data-method", (object)m);
                    __builder.AddAttribute(330, "aria-expanded", open ? "true" : "false");
                    __builder.AddAttribute(331, "aria-label", label + " – " + Loc[TitleKey(m)]);
                    // The lambda captures open as it was at this render: clicking an open method
                    // closes it, clicking a closed one opens it and thereby closes any other,
                    // since _open holds a single method.
                    __builder.AddAttribute(332, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _open = open ? null : m));
                    __builder.AddAttribute(333, "b-2w1yrbjcd1");
                    __builder.AddContent(334, label);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(335, "\r\n                            ");
                    __builder.OpenElement(336, "button");
                    __builder.AddAttribute(337, "type", "button");
                    __builder.AddAttribute(338, "class", "mma-btn kim-method-remove");
                    __builder.AddAttribute(339, "data-method", (object)m);
                    __builder.AddAttribute(340, "aria-label", Loc["kim.methods.remove"] + " – " + Loc[TitleKey(m)]);
                    // Removal goes through AskRemove, which removes a blank method at once and
                    // asks first for one with values.
                    __builder.AddAttribute(341, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AskRemove(m)));
                    __builder.AddAttribute(342, "b-2w1yrbjcd1");
                    __builder.AddContent(343, Loc["kim.methods.remove"]);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(344, "button");
                    __builder.AddAttribute(345, "type", "button");
                    __builder.AddAttribute(346, "class", "mma-btn mma-btn-primary kim-method-add");
                    __builder.AddAttribute(347, "data-method", (object)m);
                    __builder.AddAttribute(348, "aria-label", Loc["kim.methods.add"] + " – " + Loc[TitleKey(m)]);
                    // AddMethod also opens the new method's form once the method exists.
                    __builder.AddAttribute(349, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AddMethod(m)));
                    __builder.AddAttribute(350, "b-2w1yrbjcd1");
                    __builder.AddContent(351, Loc["kim.methods.add"]);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                // The form container is there for every present method; it only gets content while
                // that method is open.
                if (_a.Has(m))
                {
                    __builder.OpenElement(352, "div");
                    __builder.AddAttribute(353, "class", "kim-method-form");
                    __builder.AddAttribute(354, "data-method", (object)m);
                    __builder.AddAttribute(355, "b-2w1yrbjcd1");
                    if (open)
                    {
                        // The score header appears only when scoring produced an outcome for this
                        // method; its panel toggle shares TogglePanel with the floating panel's
                        // hide button.
                        var outcome = Outcome(m);
                        if (outcome is not null)
                        {
                            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimMethodScore>(356);
                            __builder.AddComponentParameter(357, "Outcome", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimMethodOutcome>(outcome));
                            // The header is told whether the floating panel is on, so its toggle
                            // can reflect the stored preference.
                            __builder.AddComponentParameter(358, "PanelShown", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!_panelOff));
                            __builder.AddComponentParameter(359, "OnTogglePanel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, TogglePanel)));
                            __builder.CloseComponent();
                        }

                        // Each branch renders its form only when the matching section of _a is
                        // non-null and hands it the outcome's Missing list, or an empty list when
                        // there is no outcome.
                        if (m == KimMethod.Lhc)
                        {
                            if (_a.Lhc is { } lhc)
                            {
                                // Load rows are read once here, and the fragment below uses this
                                // list rather than reading _a when it runs.
                                var loadRowsLocal = _a.LoadRows;
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimLhcForm>(360);
                                __builder.AddComponentParameter(361, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimLhc>(lhc));
                                __builder.AddComponentParameter(362, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.AddComponentParameter(363, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimLhc>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimLhc>>(this, EditLhc)));
                                // Slot filled into the LHC form: a toggle button for the load-row
                                // editor and, while expanded, the editor itself.
                                __builder.AddAttribute(364, "MassHelper", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                                    __builder2.OpenElement(365, "div");
                                    __builder2.AddAttribute(366, "class", "kim-loadrows-host");
                                    __builder2.AddAttribute(367, "b-2w1yrbjcd1");
                                    __builder2.OpenElement(368, "button");
                                    __builder2.AddAttribute(369, "type", "button");
                                    __builder2.AddAttribute(370, "class", "mma-btn kim-loadrows-open");
                                    __builder2.AddAttribute(371, "aria-expanded", _loadRowsOpen ? "true" : "false");
                                    // Only flips the local flag; nothing is stored.
                                    __builder2.AddAttribute(372, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _loadRowsOpen = !_loadRowsOpen));
                                    __builder2.AddAttribute(373, "b-2w1yrbjcd1");
                                    __builder2.AddContent(374, Loc["kim.loadRows.open"]);
                                    __builder2.CloseElement();
                                    if (_loadRowsOpen)
                                    {
                                        __builder2.OpenComponent<CyteMex.UI.Components.Kim.KimLoadRowsEditor>(375);
                                        __builder2.AddComponentParameter(376, "Rows", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Soltelix.Core.Kim.KimLoadRow>>(loadRowsLocal));
                                        // Adding and editing rows go through Edit like any other
                                        // change, so on a signed assessment they meet the same
                                        // warning.
                                        __builder2.AddComponentParameter(377, "OnAdd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Edit(a => a.AddLoadRow()))));
                                        __builder2.AddComponentParameter(378, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.ValueTuple<System.Guid, System.Action<Soltelix.Core.Kim.KimLoadRow>>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.ValueTuple<System.Guid, System.Action<Soltelix.Core.Kim.KimLoadRow>>>(this, EditLoadRow)));
                                        // Rows are removed by id at once, with no blank check or
                                        // confirmation, unlike measures.
                                        __builder2.AddComponentParameter(379, "OnRemove", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Guid>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Guid>(this, (System.Guid id) => Edit(a => a.RemoveLoadRow(id)))));
                                        // TakeOver moves the rows into the method and collapses
                                        // this editor only when the transfer reports success.
                                        __builder2.AddComponentParameter(380, "OnTransfer", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, TakeOver)));
                                        __builder2.CloseComponent();
                                    }

                                    __builder2.CloseElement();
                                }));
                                __builder.CloseComponent();
                            }
                        }
                        else if (m == KimMethod.Pp)
                        {
                            if (_a.Pp is { } pp)
                            {
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimPpForm>(381);
                                __builder.AddComponentParameter(382, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimPp>(pp));
                                __builder.AddComponentParameter(383, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.AddComponentParameter(384, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimPp>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimPp>>(this, EditPp)));
                                __builder.CloseComponent();
                            }
                        }
                        else if (m == KimMethod.Mho)
                        {
                            if (_a.Mho is { } mho)
                            {
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimMhoForm>(385);
                                __builder.AddComponentParameter(386, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimMho>(mho));
                                __builder.AddComponentParameter(387, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimMho>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimMho>>(this, EditMho)));
                                __builder.AddComponentParameter(388, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.CloseComponent();
                            }
                        }
                        else if (m == KimMethod.Abp)
                        {
                            if (_a.Abp is { } abp)
                            {
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimAbpForm>(389);
                                __builder.AddComponentParameter(390, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimAbp>(abp));
                                __builder.AddComponentParameter(391, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimAbp>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimAbp>>(this, EditAbp)));
                                __builder.AddComponentParameter(392, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.CloseComponent();
                            }
                        }
                        else if (m == KimMethod.Bp)
                        {
                            if (_a.Bp is { } bp)
                            {
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimBpForm>(393);
                                __builder.AddComponentParameter(394, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimBp>(bp));
                                __builder.AddComponentParameter(395, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimBp>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimBp>>(this, EditBp)));
                                __builder.AddComponentParameter(396, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.CloseComponent();
                            }
                        }
                        else if (m == KimMethod.Bm)
                        {
                            if (_a.Bm is { } bm)
                            {
                                __builder.OpenComponent<CyteMex.UI.Components.Kim.KimBmForm>(397);
                                __builder.AddComponentParameter(398, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimBm>(bm));
                                __builder.AddComponentParameter(399, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Action<Soltelix.Core.Kim.KimBm>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Action<Soltelix.Core.Kim.KimBm>>(this, EditBm)));
                                __builder.AddComponentParameter(400, "Missing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.String>>(Outcome(m)?.Missing ?? Array.Empty<string>()));
                                __builder.CloseComponent();
                            }
                        }
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        else if (_tab == "results")
        {
            __builder.OpenElement(401, "div");
            __builder.AddAttribute(402, "class", "mma-card");
            __builder.AddAttribute(403, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimResultsPanel>(404);
            // Shows _results as scored at the last load or write; nothing is scored again here.
            __builder.AddComponentParameter(405, "Results", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimResults>(_results));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (_tab == "measures")
        {
            __builder.OpenElement(406, "div");
            __builder.AddAttribute(407, "class", "mma-card");
            __builder.AddAttribute(408, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimMeasuresEditor>(409);
            __builder.AddComponentParameter(410, "Measures", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Soltelix.Core.Kim.KimMeasure>>(_a.Measures));
            __builder.AddComponentParameter(411, "OnAdd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Edit(a => a.AddMeasure()))));
            __builder.AddComponentParameter(412, "OnEdit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.ValueTuple<System.Guid, System.Action<Soltelix.Core.Kim.KimMeasure>>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.ValueTuple<System.Guid, System.Action<Soltelix.Core.Kim.KimMeasure>>>(this, EditMeasure)));
            // The editor reports the row id with a flag; RemoveMeasure decides whether the row
            // really goes.
            __builder.AddComponentParameter(413, "OnRemove", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.ValueTuple<System.Guid, System.Boolean>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.ValueTuple<System.Guid, System.Boolean>>(this, RemoveMeasure)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (_tab == "signatures")
        {
            __builder.OpenElement(414, "div");
            __builder.AddAttribute(415, "class", "mma-card");
            __builder.AddAttribute(416, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimSignaturesPanel>(417);
            __builder.AddComponentParameter(418, "Signatures", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Soltelix.Core.Kim.KimSignature>>(_a.Signatures));
            // Without a signed-in user the panel gets Guid.Empty here and an empty string from
            // SignerName.
            __builder.AddComponentParameter(419, "UserId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(State.CurrentUser?.Id ?? Guid.Empty));
            __builder.AddComponentParameter(420, "UserName", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(SignerName));
            // OnSign and OnSaveMine are plain delegates rather than EventCallbacks so the panel
            // gets a result back; their handlers call StateHasChanged themselves because no
            // automatic re-render follows.
            __builder.AddComponentParameter(421, "OnSign", (object)new System.Func<System.ValueTuple<Soltelix.Core.Kim.KimSignatureKind, System.Guid, System.String, System.Byte[]>, System.Threading.Tasks.Task<System.Boolean>>(SignAsync));
            __builder.AddComponentParameter(422, "OnRemove", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Soltelix.Core.Kim.KimSignatureKind>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Soltelix.Core.Kim.KimSignatureKind>(this, RemoveSignature)));
            // The user's saved signature image is read anew on every render, so changes from
            // SaveMine and RemoveMine appear after their StateHasChanged.
            __builder.AddComponentParameter(423, "Saved", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimSavedSignature>(Saved.Current()));
            __builder.AddComponentParameter(424, "OnSaveMine", (object)new System.Func<System.Byte[], System.Boolean>(SaveMine));
            __builder.AddComponentParameter(425, "OnRemoveMine", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RemoveMine)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (ShowMedia)
        {
            __builder.OpenElement(426, "div");
            __builder.AddAttribute(427, "class", "mma-card");
            __builder.AddAttribute(428, "b-2w1yrbjcd1");
            __builder.OpenComponent<CyteMex.UI.Components.MediaGallery>(429);
            __builder.AddComponentParameter(430, "Method", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Media.MediaMethod>(Soltelix.Core.Media.MediaMethod.Kim));
            __builder.AddComponentParameter(431, "AnalysisId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Id));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // The floating score panel sits outside the tab content and needs all of: the methods tab,
        // the panel not turned off, an open method still present, and an outcome for it. An open
        // method for which scoring returned no outcome therefore shows no panel.
        if (_tab == "methods" && !_panelOff && _open is { } shown && _a.Has(shown) && Outcome(shown) is { } workingOutcome)
        {
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimScorePanel>(432);
            __builder.AddComponentParameter(433, "Outcome", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Kim.KimMethodOutcome>(workingOutcome));
            __builder.AddComponentParameter(434, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Loc[TitleKey(shown)]));
            __builder.AddComponentParameter(435, "OnHide", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, TogglePanel)));
            __builder.CloseComponent();
        }

        // Removal dialog for a method with values; cancel clears _removeAsk, confirm runs
        // ConfirmRemove.
        if (_removeAsk is { } ask)
        {
            __builder.OpenElement(436, "div");
            __builder.AddAttribute(437, "class", "sdd-modal-backdrop");
            __builder.AddAttribute(438, "b-2w1yrbjcd1");
            __builder.OpenElement(439, "div");
            __builder.AddAttribute(440, "class", "sdd-modal");
            __builder.AddAttribute(441, "role", "dialog");
            __builder.AddAttribute(442, "aria-modal", "true");
            __builder.AddAttribute(443, "aria-labelledby", "kim-remove-title");
            __builder.AddAttribute(444, "b-2w1yrbjcd1");
            __builder.OpenElement(445, "div");
            __builder.AddAttribute(446, "id", "kim-remove-title");
            __builder.AddAttribute(447, "class", "sdd-modal-title");
            __builder.AddAttribute(448, "b-2w1yrbjcd1");
            __builder.AddContent(449, Loc["kim.methods.removeTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(450, "\r\n                ");
            __builder.OpenElement(451, "div");
            __builder.AddAttribute(452, "class", "sdd-modal-text");
            __builder.AddAttribute(453, "b-2w1yrbjcd1");
            // Loc.F fills the method's localized title into the removal text.
            __builder.AddContent(454, Loc.F("kim.methods.removeText", Loc[TitleKey(ask)]));
            __builder.CloseElement();
            __builder.AddMarkupContent(455, "\r\n                ");
            __builder.OpenElement(456, "div");
            __builder.AddAttribute(457, "class", "sdd-modal-actions");
            __builder.AddAttribute(458, "b-2w1yrbjcd1");
            __builder.OpenElement(459, "button");
            __builder.AddAttribute(460, "type", "button");
            __builder.AddAttribute(461, "class", "mma-btn kim-remove-cancel");
            __builder.AddAttribute(462, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _removeAsk = null));
            __builder.AddAttribute(463, "b-2w1yrbjcd1");
            __builder.AddContent(464, Loc["kim.cancel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(465, "\r\n                    ");
            __builder.OpenElement(466, "button");
            __builder.AddAttribute(467, "type", "button");
            __builder.AddAttribute(468, "class", "mma-btn mma-btn-primary kim-remove-confirm");
            __builder.AddAttribute(469, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmRemove));
            __builder.AddAttribute(470, "b-2w1yrbjcd1");
            __builder.AddContent(471, Loc["kim.methods.remove"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Same dialog pattern for removing a screening that has values.
        if (_removeScreeningAsk)
        {
            __builder.OpenElement(472, "div");
            __builder.AddAttribute(473, "class", "sdd-modal-backdrop");
            __builder.AddAttribute(474, "b-2w1yrbjcd1");
            __builder.OpenElement(475, "div");
            __builder.AddAttribute(476, "class", "sdd-modal");
            __builder.AddAttribute(477, "role", "dialog");
            __builder.AddAttribute(478, "aria-modal", "true");
            __builder.AddAttribute(479, "aria-labelledby", "kim-screening-remove-title");
            __builder.AddAttribute(480, "b-2w1yrbjcd1");
            __builder.OpenElement(481, "div");
            __builder.AddAttribute(482, "id", "kim-screening-remove-title");
            __builder.AddAttribute(483, "class", "sdd-modal-title");
            __builder.AddAttribute(484, "b-2w1yrbjcd1");
            __builder.AddContent(485, Loc["kim.screening.removeTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(486, "\r\n                ");
            __builder.OpenElement(487, "div");
            __builder.AddAttribute(488, "class", "sdd-modal-text");
            __builder.AddAttribute(489, "b-2w1yrbjcd1");
            __builder.AddContent(490, Loc["kim.screening.removeText"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(491, "\r\n                ");
            __builder.OpenElement(492, "div");
            __builder.AddAttribute(493, "class", "sdd-modal-actions");
            __builder.AddAttribute(494, "b-2w1yrbjcd1");
            __builder.OpenElement(495, "button");
            __builder.AddAttribute(496, "type", "button");
            __builder.AddAttribute(497, "class", "mma-btn kim-screening-remove-cancel");
            __builder.AddAttribute(498, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _removeScreeningAsk = false));
            __builder.AddAttribute(499, "b-2w1yrbjcd1");
            __builder.AddContent(500, Loc["kim.cancel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(501, "\r\n                    ");
            __builder.OpenElement(502, "button");
            __builder.AddAttribute(503, "type", "button");
            __builder.AddAttribute(504, "class", "mma-btn mma-btn-primary kim-screening-remove-confirm");
            __builder.AddAttribute(505, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmRemoveScreening));
            __builder.AddAttribute(506, "b-2w1yrbjcd1");
            __builder.AddContent(507, Loc["kim.screening.remove"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Shown while a change to a signed assessment waits for confirmation; confirming clears
        // the signatures and saves, cancelling drops the change.
        if (_signedEdit is not null)
        {
            __builder.OpenElement(508, "div");
            __builder.AddAttribute(509, "class", "sdd-modal-backdrop");
            __builder.AddAttribute(510, "b-2w1yrbjcd1");
            __builder.OpenElement(511, "div");
            __builder.AddAttribute(512, "class", "sdd-modal");
            __builder.AddAttribute(513, "role", "dialog");
            __builder.AddAttribute(514, "aria-modal", "true");
            __builder.AddAttribute(515, "aria-labelledby", "kim-signed-edit-title");
            __builder.AddAttribute(516, "tabindex", "-1");
            // Escape pressed inside the dialog cancels, with the same effect as the cancel button.
            __builder.AddAttribute(517, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => { if (e.Key == "Escape") { CancelSignedEdit(); } }));
            __builder.AddAttribute(518, "b-2w1yrbjcd1");
            __builder.OpenElement(519, "div");
            __builder.AddAttribute(520, "id", "kim-signed-edit-title");
            __builder.AddAttribute(521, "class", "sdd-modal-title");
            __builder.AddAttribute(522, "b-2w1yrbjcd1");
            __builder.AddContent(523, Loc["kim.sign.editTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(524, "\r\n                ");
            __builder.OpenElement(525, "div");
            __builder.AddAttribute(526, "class", "sdd-modal-text");
            __builder.AddAttribute(527, "b-2w1yrbjcd1");
            __builder.AddContent(528, Loc["kim.sign.editText"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(529, "\r\n                ");
            __builder.OpenElement(530, "div");
            __builder.AddAttribute(531, "class", "sdd-modal-actions");
            __builder.AddAttribute(532, "b-2w1yrbjcd1");
            __builder.OpenElement(533, "button");
            __builder.AddAttribute(534, "type", "button");
            __builder.AddAttribute(535, "class", "mma-btn kim-signed-edit-cancel");
            __builder.AddAttribute(536, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelSignedEdit));
            __builder.AddAttribute(537, "b-2w1yrbjcd1");
            // The cancel button's reference is captured here so OnAfterRenderAsync can move focus
            // to it when the dialog appears.
            __builder.AddElementReferenceCapture(538, (Microsoft.AspNetCore.Components.ElementReference __value) => { _signedEditCancel = __value; });
            __builder.AddContent(539, Loc["kim.cancel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(540, "\r\n                    ");
            __builder.OpenElement(541, "button");
            __builder.AddAttribute(542, "type", "button");
            __builder.AddAttribute(543, "class", "mma-btn mma-btn-primary kim-signed-edit-confirm");
            __builder.AddAttribute(544, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmSignedEdit));
            __builder.AddAttribute(545, "b-2w1yrbjcd1");
            __builder.AddContent(546, Loc["kim.sign.editConfirm"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
    /// <summary>Namnet på den som signerar – visningsnamnet, annars kontonamnet.</summary>
    private string SignerName
    {
        // A whitespace-only display name counts as missing, and a missing username as empty;
        // without a user the result is an empty string.
        get
        {
            var user = State.CurrentUser;
            if (user is null)
            {
                return "";
            }

            return string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username ?? "" : user.DisplayName;
        }
    }

    /// <summary>
    /// First outcome for the method in the current scores, or null when there is none, for example
    /// for a method not in the assessment.
    /// </summary>
    private KimMethodOutcome? Outcome(KimMethod m) => _results.Methods.FirstOrDefault(o => o.Method == m);

    /// <summary>
    /// No outcome is treated as Blank, so callers never deal with null.
    /// </summary>
    private KimOutcomeState StateOf(KimMethod m) => Outcome(m)?.State ?? KimOutcomeState.Blank;

    /// <summary>
    /// Scored with a result shows men's and women's points as "men / women" through
    /// KimMethodScore.Points; Scored without a result falls through to the blank text, as does any
    /// state not listed.
    /// </summary>
    private string StatusText(KimMethod m) => StateOf(m) switch
    {
        KimOutcomeState.Scored when Outcome(m)!.Result is { } r =>
            $"{CyteMex.UI.Components.Kim.KimMethodScore.Points(r.Men)} / {CyteMex.UI.Components.Kim.KimMethodScore.Points(r.Women)}",
        KimOutcomeState.Invalid => Loc["kim.results.invalid"],
        KimOutcomeState.Incomplete => Loc["kim.results.incomplete"],
        _ => Loc["kim.results.blank"]
    };

    /// <summary>Lägger till en tom metod och öppnar dess formulär.</summary>
    private void AddMethod(KimMethod m) => Edit(a => a.AddBlank(m), () =>
    {
        // Runs as Edit's follow-up, so on a signed assessment it runs only after the warning is
        // confirmed and never after a cancel; if the method is still missing, _open is left alone.
        if (_a?.Has(m) == true)
        {
            _open = m;
        }
    });

    // Ändringar i en metods arbetskopia går via Edit.
    private void EditLhc(Action<KimLhc> change) => Edit(a => { if (a.Lhc is { } lhc) { change(lhc); } });
    /// <summary>
    /// Like EditLhc, each of these applies the form's change to the matching section of the freshly
    /// fetched copy inside Edit and drops it silently when that copy lacks the section, for example
    /// after the method was removed.
    /// </summary>
    private void EditPp(Action<KimPp> change) => Edit(a => { if (a.Pp is { } pp) { change(pp); } });
    private void EditMho(Action<KimMho> change) => Edit(a => { if (a.Mho is { } mho) { change(mho); } });
    private void EditAbp(Action<KimAbp> change) => Edit(a => { if (a.Abp is { } abp) { change(abp); } });
    private void EditBp(Action<KimBp> change) => Edit(a => { if (a.Bp is { } bp) { change(bp); } });
    private void EditBm(Action<KimBm> change) => Edit(a => { if (a.Bm is { } bm) { change(bm); } });
    /// <summary>
    /// Same pattern for the screening.
    /// </summary>
    private void EditScreening(Action<KimScreening> change) => Edit(a => { if (a.Screening is { } sol) { change(sol); } });

    /// <summary>Ändrar en åtgärdsrad.</summary>
    private void EditMeasure((Guid Id, Action<KimMeasure> Change) e) => Edit(a =>
    {
        // Rows are found by Id in the fresh copy, since the instances shown in the editor belong
        // to an earlier fetch; an unknown Id changes nothing.
        if (a.Measures.FirstOrDefault(m => m.Id == e.Id) is { } measure)
        {
            e.Change(measure);
        }
    });

    // En åtgärdsrad tas bort om den är tom eller om borttagningen är bekräftad.
    private void RemoveMeasure((Guid Id, bool Declined) e) => Edit(a =>
    {
        // Declined is taken as the editor's go-ahead; without it only a row that KimBlank calls
        // blank is removed, so a filled row with the flag false stays.
        if (a.Measures.FirstOrDefault(m => m.Id == e.Id) is { } measure && (e.Declined || Soltelix.Core.Kim.KimBlank.IsBlank(measure)))
        {
            a.RemoveMeasure(e.Id);
        }
    });

    /// <summary>Ändrar en lastrad.</summary>
    private void EditLoadRow((Guid Id, Action<KimLoadRow> Change) e) => Edit(a =>
    {
        // Same lookup by Id as EditMeasure, against the fresh copy's load rows.
        if (a.LoadRows.FirstOrDefault(r => r.Id == e.Id) is { } row)
        {
            e.Change(row);
        }
    });

    /// <summary>För över lastraderna till metoden och stänger editorn om det lyckades.</summary>
    private void TakeOver()
    {
        // done is captured by both lambdas. For a signed assessment Edit runs the change once on a
        // test copy and again after confirmation, and the follow-up reads the result of the last
        // run.
        bool done = false;
        Edit(a => done = KimLoadComposition.Transfer(a), () => { if (done) { _loadRowsOpen = false; } });
    }

    /// <summary>Lägger till en tom metod från screeningen.</summary>
    private void AddFromScreening(KimMethod m) => Edit(a => a.AddBlank(m));

    /// <summary>
    /// Open screening section, passed to KimScreeningForm as InitialOpen and updated through
    /// OpenChanged; reset on a new Id and when the screening is removed.
    /// </summary>
    private KimMethod? _screenOpen;
    /// <summary>
    /// Whether the load-row editor inside the LHC form is expanded; reset on a new Id and after a
    /// successful transfer.
    /// </summary>
    private bool _loadRowsOpen;

    /// <summary>
    /// Change to a signed assessment awaiting confirmation. While set, the dialog shows, Edit
    /// ignores every other change and the refresh gate's predicate is false.
    /// </summary>
    private Action<KimAssessment>? _signedEdit;
    /// <summary>
    /// Edit's follow-up for that change, run only after confirmation and only while something is
    /// still loaded.
    /// </summary>
    private Action? _signedEditApplied;
    private ElementReference _signedEditCancel;
    /// <summary>
    /// Set when the dialog opens and cleared in the next OnAfterRenderAsync, so focus moves to the
    /// cancel button once instead of on every render.
    /// </summary>
    private bool _focusSignedEdit;

    /// <summary>Tar bort en tom screening direkt; en ifylld frågar först.</summary>
    private void AskRemoveScreening()
    {
        // Nothing loaded, or the assessment is gone and Refresh has cleared the view: nothing to
        // do.
        if (_a is null || Refresh() is not { } a)
        {
            return;
        }

        // The view takes the fresh copy even when no removal follows, so the blank check and the
        // dialog act on stored data.
        _a = a;
        _results = KimScoring.Score(a);
        if (a.Screening is not { } sol)
        {
            return;
        }

        // En blank screening tas bort utan att fråga; en med värden först.
        if (Soltelix.Core.Kim.KimBlank.IsBlank(sol))
        {
            // A blank screening is removed at once through Edit, which can still warn on a signed
            // assessment; the open-section state is dropped once the removal is applied.
            Edit(a => a.RemoveScreening(), () => _screenOpen = null);
        }
        else
        {
            _removeScreeningAsk = true;
        }
    }

    private void ConfirmRemoveScreening()
    {
        // _removeScreeningAsk is cleared after Edit; if Edit parked the removal behind the
        // signed-edit warning, that dialog takes over.
        Edit(a => a.RemoveScreening(), () => _screenOpen = null);
        _removeScreeningAsk = false;
    }

    /// <summary>Stänger formuläret för en metod som inte längre finns.</summary>
    private void CloseGoneForm()
    {
        // Clears _open when its method is no longer in _a, or when _a is null; Load, Show, Write,
        // Refresh and AskRemove call this after changing _a.
        if (_open is { } open && _a?.Has(open) != true)
        {
            _open = null;
        }
    }

    /// <summary>
    /// Preferences are keyed by user id; with no user the key is Guid.Empty.
    /// </summary>
    private Guid PrefUserId => State.CurrentUser?.Id ?? Guid.Empty;

    /// <summary>
    /// Shared by the score header's toggle and the floating panel's hide button.
    /// </summary>
    private void TogglePanel()
    {
        _panelOff = !_panelOff;
        // A failing save is swallowed, so the panel still toggles for this session.
        try { Prefs.Save(PrefUserId, PanelPrefKey, _panelOff ? "off" : "on"); } catch { }
    }


    protected override void OnInitialized()
    {
        // Released again in Dispose.
        Loc.Changed += OnLocChanged;
        // Only the stored value "off" hides the panel; a missing value or a failing load leaves it
        // shown.
        try { _panelOff = Prefs.Load(PrefUserId, PanelPrefKey) == "off"; } catch { }

        // The gate gets the event source, the current Id, a predicate that is true only while no
        // confirmation dialog is open, and a reload that runs Load and re-renders on the
        // component's dispatcher through InvokeAsync.
        _gate = new RefreshGate(Events, () => Id, () => _removeAsk is null && !_removeScreeningAsk && _signedEdit is null, () => InvokeAsync(() => { Load(); StateHasChanged(); }));
    }

    protected override void OnParametersSet()
    {
        // Same assessment already loaded: a parameter update such as ShowHead keeps tab, open form
        // and data. While _a is null, each parameter update tries to load again.
        if (_loadedId == Id && _a is not null)
        {
            return;
        }

        _loadedId = Id;

        // State of the previous assessment is reset so no tab, open form or pending dialog carries
        // over to another id.
        _tab = "data";
        _open = null;
        _loadRowsOpen = false;
        _screenOpen = null;
        _signedEdit = null;
        _signedEditApplied = null;
        _removeAsk = null;
        _removeScreeningAsk = false;
        Load();
    }


    /// <summary>
    /// Called after every render, so the gate learns when the view has settled.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _gate?.NotifyQuiescent();

    /// <summary>Flikknappens aria-selected-värde.</summary>
    private string Selected(string tab) => _tab == tab ? "true" : "false";

    /// <summary>
    /// Focus moves only once per opening of the signed-edit dialog, after the render that created
    /// the cancel button and captured its reference.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusSignedEdit || _signedEdit is null)
        {
            return;
        }

        _focusSignedEdit = false;
        // Any exception from FocusAsync is ignored.
        try { await _signedEditCancel.FocusAsync(); }
        catch (Exception) { }
    }

    /// <summary>Hämtar bedömningen och räknar om resultaten.</summary>
    private void Load()
    {
        // Fetch returns null both for an unknown id and when ModuleAccess says the KIM module is
        // off for the current user, so both end in the not-found view.
        _a = Fetch();
        // No assessment means empty results rather than a scoring call.
        _results = _a is null ? new KimResults(Array.Empty<KimMethodOutcome>()) : KimScoring.Score(_a);
        CloseGoneForm();
    }

    /// <summary>Null när KIM-modulen är avslagen för användaren.</summary>
    private KimAssessment? Fetch() =>
        ModuleAccess.IsEnabled(State.CurrentUser, TenantModules.Kim) ? Store.GetAssessment(Id) : null;

    /// <summary>Hämtar på nytt; finns bedömningen inte längre nollställs vyn.</summary>
    private KimAssessment? Refresh()
    {
        // Unlike Load, a null result also clears both removal dialogs and any pending signed edit,
        // so no dialog can act on an assessment that is gone. A non-null copy is returned without
        // being put into _a; callers decide whether to show or change it.
        var a = Fetch();
        if (a is null)
        {
            _a = null;
            _results = new KimResults(Array.Empty<KimMethodOutcome>());
            _removeAsk = null;
            _removeScreeningAsk = false;
            _signedEdit = null;
            _signedEditApplied = null;
            CloseGoneForm();
        }

        return a;
    }
    /// <summary>
    /// Ändrar bedömningen. Är den signerad och ändrar ändringen något visas först
    /// en varning; <paramref name="applied"/> körs efter att ändringen gjorts.
    /// </summary>
    private void Edit(Action<KimAssessment> change, Action? applied = null)
    {
        // While the signed-edit warning is pending, every new change is dropped, follow-up
        // included.
        if (_signedEdit is not null)
        {
            return; // varningen är det enda som kan hända
        }

        // Nothing loaded or the assessment is gone: no write, but the follow-up below still runs.
        if (_a is not null && Refresh() is { } fresh)
        {
            if (!fresh.IsSigned)
            {
                // Unsigned: applied to the fresh copy and saved at once.
                Write(fresh, change);
            }
            else
            {
                // Signed: the change is tried on the fresh copy, which Alters mutates in place.
                bool alters = Alters(fresh, change);
                // The mutated copy is thrown away by fetching again, so the view shows the stored
                // state and the test leaves nothing behind.
                Show(Refresh());
                // A change that alters nothing, such as re-entering the same value, passes without
                // warning; otherwise change and follow-up are parked, the dialog opens and focus
                // is requested.
                if (alters && _a is not null)
                {
                    _signedEdit = change;
                    _signedEditApplied = applied;
                    _focusSignedEdit = true;
                    return;
                }
            }
        }

        // Reached after a write, after a signed change that altered nothing, or when nothing could
        // be loaded; never for a parked change.
        applied?.Invoke();
    }

    /// <summary>Provar ändringen på en kopia och jämför före och efter.</summary>
    private static bool Alters(KimAssessment copy, Action<KimAssessment> change)
    {
        // Serializing with SyncJson before and after the change and comparing the strings counts
        // any difference in the serialized fields as an alteration. The copy passed in is changed
        // in place, so callers must not save it.
        string before = Soltelix.Core.Sync.SyncJson.Serialize(copy);
        change(copy);
        return Soltelix.Core.Sync.SyncJson.Serialize(copy) != before;
    }

    /// <summary>
    /// Bekräftad ändring av ett signerat utlåtande: signaturerna tas bort och
    /// ändringen sparas, om den fortfarande ändrar något.
    /// </summary>
    private void ConfirmSignedEdit()
    {
        // Does nothing when no change is pending.
        if (_signedEdit is not { } change)
        {
            return;
        }

        // The pending change is taken and cleared first, so the dialog closes whatever happens
        // next.
        var applied = _signedEditApplied;
        _signedEdit = null;
        _signedEditApplied = null;
        // If the assessment is gone, change and follow-up are dropped.
        if (_a is null || Refresh() is not { } a)
        {
            return;
        }

        // Tested again on newly stored data, so a change that no longer alters anything leaves the
        // signatures in place.
        if (Alters(a, change))
        {
            // ReadModifyWrite fetches yet another copy, because a was mutated by Alters.
            ReadModifyWrite(a =>
            {
                // Signatures are cleared before the change is applied, so the saved assessment
                // keeps none of the old signatures.
                a.ClearSignatures();
                change(a);
            });
        }
        else
        {
            // No alteration: the stored state is shown again and nothing is written.
            Show(Refresh());
        }

        // The follow-up runs only while something is still loaded, whether or not a write
        // happened.
        if (_a is not null)
        {
            applied?.Invoke();
        }
    }

    /// <summary>
    /// Dropping the change and showing the stored state makes the next render show the stored
    /// values in the fields again.
    /// </summary>
    private void CancelSignedEdit()
    {
        _signedEdit = null;
        _signedEditApplied = null;
        Show(Refresh());
    }

    /// <summary>Visar en nyhämtad bedömning.</summary>
    private void Show(KimAssessment? fresh)
    {
        // A null fetch has already cleared the view inside Refresh, so nothing is left to do.
        if (fresh is null)
        {
            return;
        }

        _a = fresh;
        _results = KimScoring.Score(fresh);
        CloseGoneForm();
    }

    /// <summary>Signaturändringar sparas direkt, även på ett signerat utlåtande.</summary>
    private void EditSignatures(Action<KimAssessment> change) => ReadModifyWrite(change);

    /// <summary>Hämtar på nytt och skriver ändringen.</summary>
    private void ReadModifyWrite(Action<KimAssessment> change)
    {
        // Same guards as Edit but without the signed check, which is what lets signature changes
        // go straight through.
        if (_a is null || Refresh() is not { } fresh)
        {
            return;
        }

        Write(fresh, change);
    }

    /// <summary>Tillämpar ändringen, sparar och räknar om resultaten.</summary>
    private void Write(KimAssessment fresh, Action<KimAssessment> change)
    {
        // Apply, save, then update the view from the same instance, so _a and _results match what
        // this call saved.
        change(fresh);
        Store.Save(fresh);
        _a = fresh;
        _results = KimScoring.Score(fresh);
        CloseGoneForm();
    }

    /// <summary>
    /// Signerar en roll med bilden; lyckas bara om rollen var osignerad och
    /// den sparade signaturen har just denna tidpunkt.
    /// </summary>
    private Task<bool> SignAsync((KimSignatureKind Kind, Guid UserId, string UserName, byte[] Png) e)
    {
        // One timestamp serves both for the signing and for the check afterwards.
        DateTime when = DateTime.UtcNow;
        bool made = false;
        // made stays false when the role already has a signature, when Sign reports failure, or
        // when nothing could be loaded and the change never ran.
        EditSignatures(a => made = a.Signature(e.Kind) is null && a.Sign(e.Kind, e.UserId, e.UserName, e.Png, when));

        // Reads the store directly and needs the stored SignedUtc to equal when exactly; another
        // signing of the same role would carry a different time and fail the check.
        bool signed = made && Store.GetAssessment(Id)?.Signature(e.Kind)?.SignedUtc == when;
        if (!signed)
        {
            // On failure the view is refreshed so the panel shows what the store holds.
            Show(Refresh());
        }

        // Needed because OnSign is a plain Func and brings no automatic re-render.
        StateHasChanged();
        return Task.FromResult(signed);
    }

    /// <summary>
    /// Goes through EditSignatures to ReadModifyWrite, so removing a signature never raises the
    /// signed-edit warning even though the assessment is signed.
    /// </summary>
    private void RemoveSignature(KimSignatureKind kind) => EditSignatures(a => a.RemoveSignature(kind));

    /// <summary>Sparar den egna signaturbilden.</summary>
    private bool SaveMine(byte[] png)
    {
        // Returns Saved.Save's result to the panel; the re-render lets Saved.Current() show the
        // new image.
        bool saved = Saved.Save(png);
        StateHasChanged();
        return saved;
    }

    private void RemoveMine()
    {
        // The re-render lets the panel see that Saved.Current() no longer has the removed image.
        Saved.Remove();
        StateHasChanged();
    }

    /// <summary>Namnbytet görs när fältet lämnas; ett tomt namn ignoreras.</summary>
    private void OnName(string? value)
    {
        // For example "  Lift A " becomes "Lift A"; whitespace only becomes empty and is ignored,
        // leaving the stored name unchanged.
        string name = Text(value);
        if (name.Length == 0)
        {
            return;
        }

        Edit(a => a.Name = name);
    }

    /// <summary>Tar bort en tom metod direkt; en ifylld frågar först.</summary>
    private void AskRemove(KimMethod m)
    {
        // The choice between direct removal and asking is made on freshly fetched data, and the
        // view takes that copy.
        if (_a is null || Refresh() is not { } a)
        {
            return;
        }

        _a = a;
        _results = KimScoring.Score(a);
        CloseGoneForm();
        // Method already gone: CloseGoneForm above has dropped its form, and there is nothing to
        // remove.
        if (!a.Has(m))
        {
            return;
        }

        // A blank method is removed at once, still through Edit, so a signed assessment can warn.
        if (KimBlank.IsBlank(a, m))
        {
            Edit(a => a.Remove(m));
        }
        else
        {
            _removeAsk = m;
        }
    }

    private void ConfirmRemove()
    {
        // Edit may park the removal behind the signed-edit warning; _removeAsk is cleared either
        // way.
        if (_removeAsk is { } m)
        {
            Edit(a => a.Remove(m));
        }

        _removeAsk = null;
    }
    /// <summary>
    /// Localization key from the enum name, for example Lhc gives "kim.lhc.title".
    /// </summary>
    private static string TitleKey(KimMethod m) => "kim." + m.ToString().ToLowerInvariant() + ".title";

    /// <summary>
    /// Null becomes empty; other values are trimmed at both ends.
    /// </summary>
    private static string Text(string? value) => value?.Trim() ?? "";

    /// <summary>Tiden visas i hela minuter.</summary>
    private static string MinutesText(TimeSpan t) => ((int)t.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only whole positive integers in invariant format count: "90" gives 90 minutes, "2000" is
    /// capped at 1440 (24 hours), and "0", "-5", "1.5" or empty give TimeSpan.Zero. MinutesText
    /// truncates on the way out, so 90.5 minutes shows as "90".
    /// </summary>
    private static TimeSpan Minutes(string? value) =>
        int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0
            ? TimeSpan.FromMinutes(Math.Min(n, 24 * 60))
            : TimeSpan.Zero;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The user's own saved signature image: read through Current() on render, written by SaveMine
    /// and cleared by RemoveMine.
    /// </summary>
    [Inject] private SavedSignatures Saved { get; set; } = default!;
    /// <summary>
    /// Unsubscribing keeps LocService from calling into a disposed component; the gate is disposed
    /// with it.
    /// </summary>
    public void Dispose()
    {
        Loc.Changed -= OnLocChanged;
        _gate?.Dispose();
    }
}
