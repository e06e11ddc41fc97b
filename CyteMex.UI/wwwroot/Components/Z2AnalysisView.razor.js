// Z2 analysis: keep the newest cycle column in view; copy a chart to the clipboard as PNG.
export function scrollCycleToEnd(wrap) {
    if (wrap) wrap.scrollLeft = wrap.scrollWidth;
}

// Renders the SVG with the given id to a PNG (with the watermark across it when set) and puts
// it on the clipboard. True when the clipboard took it.
export async function copyChartById(id, watermark) {
    const svg = document.getElementById(id);
    if (!svg) return false;
    const box = svg.viewBox && svg.viewBox.baseVal && svg.viewBox.baseVal.width
        ? svg.viewBox.baseVal : svg.getBoundingClientRect();
    const scale = 2;
    const canvas = document.createElement('canvas');
    canvas.width = Math.round(box.width * scale);
    canvas.height = Math.round(box.height * scale);
    const ctx = canvas.getContext('2d');
    ctx.fillStyle = '#ffffff';
    ctx.fillRect(0, 0, canvas.width, canvas.height);

    const clone = svg.cloneNode(true);
    clone.setAttribute('width', box.width);
    clone.setAttribute('height', box.height);
    clone.removeAttribute('style');
    const url = URL.createObjectURL(new Blob([new XMLSerializer().serializeToString(clone)], { type: 'image/svg+xml' }));
    try {
        const img = new Image();
        await new Promise((ok, fail) => { img.onload = ok; img.onerror = fail; img.src = url; });
        ctx.drawImage(img, 0, 0, canvas.width, canvas.height);
    } finally {
        URL.revokeObjectURL(url);
    }

    if (watermark) {
        ctx.save();
        ctx.translate(canvas.width / 2, canvas.height / 2);
        ctx.rotate(-Math.atan2(canvas.height, canvas.width));
        ctx.font = `bold ${Math.round(canvas.height / 5)}px sans-serif`;
        ctx.fillStyle = 'rgba(200, 0, 0, 0.18)';
        ctx.textAlign = 'center';
        ctx.textBaseline = 'middle';
        ctx.fillText(watermark, 0, 0);
        ctx.restore();
    }

    const blob = await new Promise(r => canvas.toBlob(r, 'image/png'));
    await navigator.clipboard.write([new ClipboardItem({ 'image/png': blob })]);
    return true;
}
