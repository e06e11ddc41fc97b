// Demo gate: JSON posts to the demo host, page language, reload after sign-in.
export function setLang(lang) {
    document.documentElement.lang = lang;
}

// Returns { status, reason, reopensUtc } whatever the HTTP status is.
export async function post(url, body) {
    const res = await fetch(url, {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        credentials: 'same-origin',
        body: JSON.stringify(body)
    });
    let data = {};
    try { data = await res.json(); } catch { /* empty or non-JSON body */ }
    return { status: res.status, reason: data.reason ?? null, reopensUtc: data.reopensUtc ?? null };
}

export function reload() {
    location.reload();
}
