// Workplace slider: reports the card nearest the centre of the scroller, and scrolls to a card.
const observed = new Map();

function cards(slider) {
    return Array.from(slider.children);
}

// A card's centre, measured from the slider's visible left edge.
function centre(slider, card) {
    const r = card.getBoundingClientRect();
    return r.left + r.width / 2 - slider.getBoundingClientRect().left;
}

function nearest(slider) {
    const mid = slider.clientWidth / 2;
    let best = 0, bestDist = Infinity;
    cards(slider).forEach((c, i) => {
        const d = Math.abs(centre(slider, c) - mid);
        if (d < bestDist) { bestDist = d; best = i; }
    });
    return best;
}

export function observe(slider, dotNetRef) {
    // A reference to a slider not yet rendered arrives as a plain object, not an element.
    if (!(slider instanceof Element) || observed.has(slider)) return;
    const state = { timer: 0, last: nearest(slider) };
    state.onScroll = () => {
        clearTimeout(state.timer);
        state.timer = setTimeout(() => {
            const i = nearest(slider);
            if (i !== state.last) {
                state.last = i;
                dotNetRef.invokeMethodAsync('OnActiveWorkplaceChanged', i);
            }
        }, 120);
    };
    slider.addEventListener('scroll', state.onScroll, { passive: true });
    observed.set(slider, state);
}

export function scrollToIndex(slider, index) {
    if (!slider) return;
    const card = cards(slider)[index];
    if (!card) return;
    const state = observed.get(slider);
    if (state) state.last = index;
    const left = slider.scrollLeft + centre(slider, card) - slider.clientWidth / 2;
    slider.scrollTo({ left: Math.max(0, left) });
}

export function unobserve(slider) {
    const state = observed.get(slider);
    if (!state) return;
    clearTimeout(state.timer);
    slider.removeEventListener('scroll', state.onScroll);
    observed.delete(slider);
}
