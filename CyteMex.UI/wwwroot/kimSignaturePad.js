// Signing pad: pointer drawing on a canvas, ink state reported to .NET as OnInk(bool).
const pads = new WeakMap();

export function attach(canvas, dotNetRef) {
    const ctx = canvas.getContext('2d');
    ctx.lineWidth = 2.5;
    ctx.lineCap = 'round';
    ctx.lineJoin = 'round';
    ctx.strokeStyle = '#111';
    const pad = { ctx, dotNetRef, ink: false, drawing: false };

    const at = e => {
        const r = canvas.getBoundingClientRect();
        return [(e.clientX - r.left) * canvas.width / r.width, (e.clientY - r.top) * canvas.height / r.height];
    };
    pad.down = e => {
        pad.drawing = true;
        canvas.setPointerCapture(e.pointerId);
        const [x, y] = at(e);
        ctx.beginPath();
        ctx.moveTo(x, y);
        ctx.lineTo(x + 0.1, y + 0.1);
        ctx.stroke();
        e.preventDefault();
    };
    pad.move = e => {
        if (!pad.drawing) return;
        const [x, y] = at(e);
        ctx.lineTo(x, y);
        ctx.stroke();
        e.preventDefault();
    };
    pad.up = () => {
        if (!pad.drawing) return;
        pad.drawing = false;
        if (!pad.ink) {
            pad.ink = true;
            dotNetRef.invokeMethodAsync('OnInk', true);
        }
    };
    canvas.style.touchAction = 'none';
    canvas.addEventListener('pointerdown', pad.down);
    canvas.addEventListener('pointermove', pad.move);
    canvas.addEventListener('pointerup', pad.up);
    canvas.addEventListener('pointercancel', pad.up);
    pads.set(canvas, pad);
}

// The drawing as a PNG Blob, or null when the pad is empty.
export function toPng(canvas) {
    const pad = pads.get(canvas);
    if (!pad || !pad.ink) return null;
    return new Promise(resolve => canvas.toBlob(b => resolve(b), 'image/png'));
}

export function clear(canvas) {
    const pad = pads.get(canvas);
    canvas.getContext('2d').clearRect(0, 0, canvas.width, canvas.height);
    if (pad) pad.ink = false; // the component reports the empty state itself
}

export function detach(canvas) {
    const pad = pads.get(canvas);
    if (!pad) return;
    canvas.removeEventListener('pointerdown', pad.down);
    canvas.removeEventListener('pointermove', pad.move);
    canvas.removeEventListener('pointerup', pad.up);
    canvas.removeEventListener('pointercancel', pad.up);
    pads.delete(canvas);
}
