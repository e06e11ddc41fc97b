/*
 * Renders a Blazor list of event cards by hand in BuildRenderTree, with no markup file. Each entry
 * in Rows becomes a list item with a header (time, date, duration and a delete button), a body
 * with the activity and performance, and an optional note. A localized hint always follows the
 * list. Clicks are not handled here: the restamp and delete buttons only raise OnRestamp and
 * OnDelete for the parent to act on. The SddAnalysisView part only adds a private palette sort
 * enum.
 */
using System;
using System.Collections.Generic;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Soltelix.Core.Sdd;
using CyteMex.Sync;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, System.IDisposable
{
    /// Palette: ordine di comodo per l'operatore.
    private enum PaletteSort { Declared, Alphabetical, MostUsed, RecentlyUsed }
}

public class SddEventCards : ComponentBase
{
    [Parameter] public IReadOnlyList<SddEventCard> Rows { get; set; } = System.Array.Empty<SddEventCard>();
    /// <summary>
    /// Picks the card that gets the highlight class and the clickable time; when null, no card
    /// matches, because a null Guid? never equals a card id.
    /// </summary>
    [Parameter] public Guid? NewestId { get; set; }
    [Parameter] public EventCallback OnRestamp { get; set;}
    [Parameter] public EventCallback<Guid> OnDelete { get; set; }
    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are constants tied to code position, so every card reuses 4 to 48; no key
    /// is set, so Blazor diffs the cards by their order in Rows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdd-event-cards");
        builder.AddAttribute(2, "role", "list");
        builder.AddAttribute(3, "aria-label", Loc["sdd.cardsAria"]);

        foreach (var card in Rows)
        {
            // Copied to a local so the delete lambda captures this card's id rather than the loop
            // variable.
            var cardId = card.Id;
            var isNewest = NewestId == cardId;

            builder.OpenElement(4, "div");
            // Cards that are not the newest get a trailing space in their class value, "sdd-card
            // ".
            builder.AddAttribute(5, "class", "sdd-card " + (isNewest ? "sdd-card-newest" : ""));
            builder.AddAttribute(6, "role", "listitem");

            // Intestazione: ora (ristampabile sulla più recente), data, durata, elimina.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sdd-card-head");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sdd-card-meta");
            if (isNewest)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "sdd-card-time sdd-card-restamp num-mono");
                builder.AddAttribute(14, "title", Loc["sdd.restamp"]);
                // Creating the callback with this as receiver makes this component re-render after
                // the parent's handler completes.
                builder.AddAttribute(15, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRestamp.InvokeAsync()));
                builder.AddContent(16, card.TimeText);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "sdd-card-time num-mono");
                builder.AddContent(19, card.TimeText);
                builder.CloseElement();
            }

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "sdd-card-date num-mono");
            builder.AddContent(22, card.DateText);
            builder.CloseElement();
            // Raw newline markup puts whitespace between the inline spans so they do not run
            // together.
            builder.AddMarkupContent(23, "\n");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "sdd-card-dur num-mono");
            builder.AddContent(26, card.Duration);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(27, "\n");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "mma-btn sdd-card-del");
            builder.AddAttribute(31, "title", Loc["sdd.delEvent"]);
            builder.AddAttribute(32, "aria-label", Loc["sdd.delEvent"]);
            builder.AddAttribute(33, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(cardId)));
            // Added as markup so the HTML entity renders as a glyph instead of escaped text.
            builder.AddMarkupContent(34, "&#128465;");
            builder.CloseElement();
            builder.CloseElement();

            // Corpo: attività (START se evento d'avvio senza nome) e performance se diversa da 100.
            builder.AddMarkupContent(35, "\n");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "sdd-card-body");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "sdd-card-act " + (card.IsStart ? "sdd-locked-cell" : ""));
            // A non-null ActivityName always wins; a null name shows START on a start card and is
            // empty otherwise.
            builder.AddContent(40, card.ActivityName ?? (card.IsStart ? "START" : ""));
            builder.CloseElement();
            // A performance of 100 shows nothing; for example 95 renders the col.l label, a space,
            // then 95.
            if (card.Performance != 100)
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "sdd-card-l");
                builder.AddContent(43, Loc["col.l"]);
                builder.AddContent(44, " ");
                builder.AddContent(45, card.Performance);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Notes that are null, empty or only whitespace produce no note block.
            if (!string.IsNullOrWhiteSpace(card.Note))
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "sdd-card-note");
                builder.AddContent(48, card.Note);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The hint is rendered after the cards every time, including when Rows is empty.
        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "sdd-cards-hint mma-empty-hint");
        builder.AddContent(51, Loc["sdd.cardsHint"]);
        builder.CloseElement();

        builder.CloseElement();
    }
}
