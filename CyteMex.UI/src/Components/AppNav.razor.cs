/*
 * Renders the top navigation bar. It shows a brand glyph that switches to a wait animation while
 * BusyService is busy, method links filtered by the current user's tenant modules, a live clock
 * and build info. It then shows either a user dropdown menu or a bare language selector when
 * nobody is signed in. OnInitialized subscribes to auth, localization, busy, display-scale and
 * navigation events and starts a one-second timer, and each of these only requests a re-render.
 * Dispose must undo each subscription and stop the timer. Menu and help visibility live in two
 * private flags set by click callbacks, and logout branches on demo mode.
 */
using System.Threading;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

public class AppNav : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthState State { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private DisplayScaleService Scale { get; set; } = default!;
    [Inject] private BusyService Busy { get; set; } = default!;
    [Inject] private DemoOptions Demo { get; set; } = default!;
    [Inject] private DemoTourState Tour { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Created in OnInitialized and disposed in Dispose; it stays null until initialization runs.
    /// </summary>
    private System.Threading.Timer? _clock;   // osvežitev url v glavi
    /// <summary>
    /// Bound to the dropdown's IsOpen. Every menu action sets it to false so the menu closes after
    /// a choice.
    /// </summary>
    private bool _userMenuOpen;
    /// <summary>
    /// Bound to HelpViewer's Open; set only by OpenHelp and cleared by the viewer's OnClose
    /// callback.
    /// </summary>
    private bool _helpOpen;                  // wizard pomoči za to stran
    /// <summary>
    /// Static, so build metadata for this assembly is read once and shared by all instances.
    /// </summary>
    private static readonly BuildInfo _build = BuildInfo.For(typeof(AppNav).Assembly);

    /// <summary>
    /// Each call site has its own constant sequence number, which the renderer uses to match frames
    /// between renders. New frames need fresh unique numbers, and existing ones should not be
    /// renumbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DisplayScaleStyle>(0);
        // Percent is re-read on every render; Scale.Changed triggers that render.
        builder.AddComponentParameter(1, "Percent", Scale.Percent);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n\r\n");

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "app-nav");
        builder.AddAttribute(5, "role", "navigation");
        builder.AddAttribute(6, "aria-label", Loc["nav.mainAria"]);

        builder.OpenElement(7, "a");
        builder.AddAttribute(8, "href", "/");
        builder.AddAttribute(9, "class", "app-nav-brand");
        builder.AddAttribute(10, "aria-label", Loc["nav.brandAria"]);
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "app-nav-glyph-slot");
        // While busy, the same static BrandGlyph is passed as the wait indicator's Template
        // instead of being added directly.
        if (Busy.IsBusy)
        {
            builder.OpenComponent<DxWaitIndicator>(13);
            builder.AddComponentParameter(14, "Visible", true);
            builder.AddComponentParameter(15, "AnimationType", WaitIndicatorAnimationType.Flip);
            builder.AddComponentParameter(16, "CssClass", "app-nav-glyph-wait");
            builder.AddAttribute(17, "Template", (RenderFragment)(t => t.AddContent(18, BrandGlyph)));
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(19, BrandGlyph);
        }
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "app-nav-product");
        builder.OpenComponent<BrandWordmark>(23);
        builder.AddComponentParameter(24, "Product", "Mobile");
        builder.AddComponentParameter(25, "OnDark", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");
        builder.AddMarkupContent(27, "<span class=\"app-nav-tag\">REFA</span>");
        builder.CloseElement();

        // The DEMO tag is emitted as raw markup only when demo mode is enabled.
        if (Demo.Enabled)
        {
            builder.AddMarkupContent(28, "<a class=\"app-nav-tag app-nav-demo\" href=\"https://www.vendor.example\" target=\"_blank\" rel=\"noopener\" title=\"www.vendor.example\">DEMO</a>");
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "app-nav-methods");
        builder.AddAttribute(31, "role", "group");
        builder.AddAttribute(32, "aria-label", Loc["nav.methodAria"]);
        builder.AddAttribute(33, "data-tour", "methods");
        // Each method segment appears only if ModuleAccess.IsEnabled grants that module to
        // State.CurrentUser. Behaviour with no signed-in user is decided by that method.
        if (Has(Soltelix.Core.Auth.TenantModules.Mma))
        {
            // A plain anchor is used here, not NavLink: its class comes from IsMmaActive, which
            // marks MMA active on both the root path and /study.
            builder.OpenElement(34, "a");
            builder.AddAttribute(35, "href", "/");
            builder.AddAttribute(36, "class", "app-nav-seg " + (IsMmaActive ? "active" : ""));
            builder.AddContent(37, "MMA");
            builder.CloseElement();
        }
        if (Has(Soltelix.Core.Auth.TenantModules.Sdd))
        {
            // NavLink adds the ActiveClass itself when the current URL matches its href under its
            // default matching.
            builder.OpenComponent<NavLink>(38);
            builder.AddComponentParameter(39, "href", "/sdd");
            builder.AddComponentParameter(40, "class", "app-nav-seg");
            builder.AddComponentParameter(41, "ActiveClass", "active");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(c => c.AddContent(43, Loc["nav.methodSdd"])));
            builder.CloseComponent();
        }
        if (Has(Soltelix.Core.Auth.TenantModules.Z2))
        {
            builder.OpenComponent<NavLink>(44);
            builder.AddComponentParameter(45, "href", "/z2");
            builder.AddComponentParameter(46, "class", "app-nav-seg");
            builder.AddComponentParameter(47, "ActiveClass", "active");
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(c => c.AddContent(49, "Z2")));
            builder.CloseComponent();
        }
        if (Has(Soltelix.Core.Auth.TenantModules.Kim))
        {
            builder.OpenComponent<NavLink>(50);
            builder.AddComponentParameter(51, "href", "/kim");
            builder.AddComponentParameter(52, "class", "app-nav-seg");
            builder.AddComponentParameter(53, "ActiveClass", "active");
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(c => c.AddContent(55, Loc["nav.methodKim"])));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n\r\n    \r\n    ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "app-nav-actions");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "app-nav-clock num-mono");
        builder.AddAttribute(61, "aria-label", Loc["nav.clockAria"]);
        // DateTime.Now uses the local time zone of the process running the component; the
        // one-second timer re-renders to advance it.
        builder.AddContent(62, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n        ");
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "app-nav-version num-mono");
        builder.AddAttribute(66, "title", Loc["nav.versionTitle"]);
        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "app-nav-version-row");
        builder.AddContent(69, "v");
        builder.AddContent(70, _build.Version);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n            ");
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "app-nav-version-row");
        // When ShortCommit is null the prefix is dropped, so the row shows either "commit · date"
        // or just the build date.
        builder.AddContent(74, _build.ShortCommit is { } commit ? commit + " · " : "");
        builder.AddContent(75, _build.BuiltUtc.ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.CloseElement();

        // Signed-in users get the button and dropdown; otherwise only a LangSelector is rendered
        // in this slot.
        if (State.CurrentUser is not null)
        {
            builder.OpenElement(76, "button");
            // This id is what the dropdown's PositionTarget selector "#app-user-menu-btn" refers
            // to, so the two must change together.
            builder.AddAttribute(77, "id", "app-user-menu-btn");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "class", "app-user-btn");
            builder.AddAttribute(80, "title", Loc["nav.userTitle"]);
            builder.AddAttribute(81, "data-tour", "user");
            // Toggles the flag; the EventCallback triggers a re-render, which passes the new value
            // to the dropdown's IsOpen.
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _userMenuOpen = !_userMenuOpen; }));
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "app-user-avatar");
            builder.AddContent(85, Initial(State.CurrentUser.DisplayName));
            builder.CloseElement();
            builder.AddMarkupContent(86, "\r\n                ");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "app-user-name");
            builder.AddContent(89, State.CurrentUser.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                ");
            builder.AddMarkupContent(91, "<span class=\"app-user-caret\" aria-hidden=\"true\">&#9662;</span>");
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n            ");

            builder.OpenComponent<DxDropDown>(93);
            builder.AddComponentParameter(94, "PositionTarget", "#app-user-menu-btn");
            builder.AddComponentParameter(95, "PositionMode", DropDownPositionMode.Bottom);
            builder.AddComponentParameter(96, "CloseOnOutsideClick", true);
            builder.AddComponentParameter(97, "CssClass", "app-user-menu");
            builder.AddComponentParameter(98, "IsOpen", _userMenuOpen);
            // Keeps _userMenuOpen in step when the dropdown closes itself, for example on an
            // outside click. Without it, the next button click would toggle from a stale value.
            builder.AddComponentParameter(99, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _userMenuOpen = value; }));
            // The IPopupElementInfo context is not used; the body is built with its own builder,
            // menu, inside this fragment.
            builder.AddAttribute(100, "BodyContentTemplate", (RenderFragment<IPopupElementInfo>)(context => menu =>
            {
                menu.OpenElement(101, "div");
                menu.AddAttribute(102, "class", "app-user-menu-body");

                menu.OpenElement(103, "div");
                menu.AddAttribute(104, "class", "app-user-menu-row app-user-menu-langrow");
                menu.OpenElement(105, "span");
                menu.AddContent(106, Loc["lang.label"]);
                menu.CloseElement();
                menu.AddMarkupContent(107, "\r\n                            ");
                menu.OpenComponent<LangSelector>(108);
                menu.CloseComponent();
                menu.CloseElement();
                menu.AddMarkupContent(109, "\r\n                        ");

                menu.OpenElement(110, "div");
                menu.AddAttribute(111, "class", "app-user-menu-row app-user-menu-langrow");
                menu.OpenElement(112, "span");
                menu.AddContent(113, Loc["scale.label"]);
                menu.CloseElement();
                menu.AddMarkupContent(114, "\r\n                            ");
                menu.OpenComponent<DisplayScaleSelector>(115);
                menu.CloseComponent();
                menu.CloseElement();
                menu.AddMarkupContent(116, "\r\n                        ");

                menu.OpenElement(117, "a");
                menu.AddAttribute(118, "class", "app-user-menu-row app-user-menu-link");
                menu.AddAttribute(119, "href", "/kategorije");
                // Clicking the link closes the menu, while the href still performs the navigation.
                menu.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _userMenuOpen = false; }));
                menu.AddContent(121, Loc["nav.categories"]);
                menu.CloseElement();
                menu.AddMarkupContent(122, "\r\n                        ");

                menu.OpenElement(123, "button");
                menu.AddAttribute(124, "type", "button");
                menu.AddAttribute(125, "class", "app-user-menu-row app-user-menu-link app-user-menu-help");
                menu.AddAttribute(126, "data-tour", "help");
                menu.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHelp));
                menu.AddContent(128, Loc["nav.help"]);
                menu.CloseElement();

                // Demo mode hides the two-factor link and the sync button and shows the tour entry
                // instead; the three conditions are mutually consistent on Demo.Enabled.
                if (!Demo.Enabled)
                {
                    menu.OpenElement(129, "a");
                    menu.AddAttribute(130, "class", "app-user-menu-row app-user-menu-link");
                    menu.AddAttribute(131, "href", "/dvostopenjska");
                    menu.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _userMenuOpen = false; }));
                    menu.AddContent(133, Loc["nav.mfa"]);
                    menu.CloseElement();
                }
                if (Demo.Enabled)
                {
                    menu.OpenElement(134, "button");
                    menu.AddAttribute(135, "type", "button");
                    menu.AddAttribute(136, "class", "app-user-menu-row app-user-menu-link");
                    menu.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTour));
                    menu.AddContent(138, Loc["tour.menu"]);
                    menu.CloseElement();
                }
                if (!Demo.Enabled)
                {
                    menu.OpenElement(139, "div");
                    menu.AddAttribute(140, "class", "app-user-menu-sync");
                    menu.OpenComponent<SyncButton>(141);
                    menu.CloseComponent();
                    menu.CloseElement();
                }

                // The logout row is rendered in every mode; Logout decides which path runs.
                menu.OpenElement(142, "button");
                menu.AddAttribute(143, "type", "button");
                menu.AddAttribute(144, "class", "app-user-menu-row app-user-menu-logout");
                menu.AddAttribute(145, "title", Loc["nav.logoutTitle"]);
                menu.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
                menu.AddContent(147, Loc["nav.logout"]);
                menu.CloseElement();

                menu.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<LangSelector>(148);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(149, "\r\n\r\n");

        // HelpViewer is rendered after the nav on every render; only its Open parameter changes.
        builder.OpenComponent<HelpViewer>(150);
        builder.AddComponentParameter(151, "Open", _helpOpen);
        builder.AddComponentParameter(152, "OnClose", EventCallback.Factory.Create(this, () => { _helpOpen = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Thin wrapper so each segment check reads against the current user at render time.
    /// </summary>
    private bool Has(Soltelix.Core.Auth.TenantModules m) => Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, m);

    /// <summary>
    /// All four service events share one handler that just re-renders. They stay attached to the
    /// injected services until Dispose removes them, so every subscription added here needs a
    /// matching removal there.
    /// </summary>
    protected override void OnInitialized()
    {
        State.Changed += OnAuthChanged;
        Loc.Changed += OnAuthChanged;
        Busy.Changed += OnAuthChanged;
        Scale.Changed += OnAuthChanged;
        Nav.LocationChanged += OnLocationChanged;
        // Živa ura — vsako sekundo ponovno izrišemo (Invoke, ker je tajmer s teka fona).
        _clock = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, 1000, 1000);
    }

    /// <summary>
    /// Closes the user menu and opens the help viewer in the same render.
    /// </summary>
    private void OpenHelp() { _userMenuOpen = false; _helpOpen = true; }

    /// <summary>
    /// Takes the first character upper-cased, e.g. "x-ray" gives "X". A null or empty name gives
    /// "?".
    /// </summary>
    private static string Initial(string name) =>
        string.IsNullOrEmpty(name) ? "?" : name[..1].ToUpperInvariant();

    /// <summary>
    /// A single static fragment emitting raw SVG markup, reused by both branches of the glyph slot
    /// so the busy and idle states draw the same logo.
    /// </summary>
    private static readonly RenderFragment BrandGlyph = __b =>
    {
        __b.AddMarkupContent(0, "<svg class=\"app-nav-glyph\" viewBox=\"0 0 139.159 139.159\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">" +
            "<circle cx=\"69.58\" cy=\"69.58\" r=\"60\" stroke=\"white\" stroke-width=\"9\"></circle>\r\n            " +
            "<polyline points=\"93.547,39.3 93.547,100.142 45.612,38.945 45.612,100.214\" " +
            "stroke=\"white\" stroke-width=\"9.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></polyline></svg>");
    };

    /// <summary>
    /// Despite its name, this handler serves the localization, busy and scale events too.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Re-rendering on navigation lets IsMmaActive recompute the MMA segment's class, which NavLink
    /// would not do for the plain anchor.
    /// </summary>
    private void OnLocationChanged(object? s, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Closes the menu first, then starts the tour identified by "app".
    /// </summary>
    private void StartTour() { _userMenuOpen = false; Tour.Start("app"); }

    /// <summary>
    /// The menu flag is cleared before either branch. In demo mode the early return means
    /// Auth.Logout never runs.
    /// </summary>
    private async Task Logout()
    {
        _userMenuOpen = false;
        if (Demo.Enabled)
        {
            // Demo odjava = POST na /demo/logout + ponovno nalaganje strani.
            await JS.InvokeVoidAsync("eval",
                "fetch('/demo/logout',{method:'POST'}).then(()=>location.reload())");
            return;
        }
        Auth.Logout();
    }

    /// <summary>
    /// Mirrors OnInitialized. Disposing the timer stops new ticks from queuing re-renders on a
    /// component that is gone.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnAuthChanged;
        Loc.Changed -= OnAuthChanged;
        Busy.Changed -= OnAuthChanged;
        Scale.Changed -= OnAuthChanged;
        Nav.LocationChanged -= OnLocationChanged;
        _clock?.Dispose();
    }

    /// <summary>
    /// Uses the base-relative path without its query string and compares only the first segment.
    /// For example, "study/5?x=1" becomes "study/5", then "study", which gives true. An empty path
    /// at the root also gives true, while "sdd" gives false.
    /// </summary>
    private bool IsMmaActive
    {
        get
        {
            var p = Nav.ToBaseRelativePath(Nav.Uri);
            var q = p.IndexOf('?');
            if (q >= 0) p = p[..q];
            var seg = p.Trim('/').Split('/')[0];
            return seg is "" or "study";
        }
    }
}
