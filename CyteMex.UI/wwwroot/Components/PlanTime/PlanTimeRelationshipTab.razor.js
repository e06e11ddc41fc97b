// PlanTime surface: drag to turn the 3-D plot. Every element carries its unit-cube coordinates
// (data-a/data-b on lines, data-p on texts and points), which are projected again here with the
// same formula the server used (PlanTimeCharts.Project).
const CX = 240, CY = 150, S = 170;

function project(p, theta, phi) {
    const [u, v, w] = p.split(' ').map(Number).map(x => x - 0.5);
    const xt = u * Math.cos(theta) - v * Math.sin(theta);
    const yt = u * Math.sin(theta) + v * Math.cos(theta);
    const h = w * Math.cos(phi) + yt * Math.sin(phi);
    return [CX + S * xt, CY - S * h];
}

function redraw(svg, thetaDeg, phiDeg) {
    const t = thetaDeg * Math.PI / 180, f = phiDeg * Math.PI / 180;
    svg.querySelectorAll('line[data-a]').forEach(l => {
        const [x1, y1] = project(l.dataset.a, t, f);
        const [x2, y2] = project(l.dataset.b, t, f);
        l.setAttribute('x1', x1); l.setAttribute('y1', y1);
        l.setAttribute('x2', x2); l.setAttribute('y2', y2);
    });
    svg.querySelectorAll('text[data-p]').forEach(el => {
        const [x, y] = project(el.dataset.p, t, f);
        el.setAttribute('x', x + Number(el.dataset.dx || 0));
        el.setAttribute('y', y + Number(el.dataset.dy || 0));
    });
    svg.querySelectorAll('circle[data-p]').forEach(c => {
        const [x, y] = project(c.dataset.p, t, f);
        c.setAttribute('cx', x); c.setAttribute('cy', y);
    });
}

export function attachSurface(id) {
    const svg = document.getElementById(id);
    if (!svg || svg.dataset.rotatable !== 'true' || svg.dataset.attached) return;
    svg.dataset.attached = 'true';
    let theta = 35, phi = 25, drag = null;
    svg.addEventListener('pointerdown', e => {
        drag = { x: e.clientX, y: e.clientY, theta, phi };
        svg.setPointerCapture(e.pointerId);
        svg.style.cursor = 'grabbing';
    });
    svg.addEventListener('pointermove', e => {
        if (!drag) return;
        theta = drag.theta + (e.clientX - drag.x) * 0.5;
        phi = Math.max(-89, Math.min(89, drag.phi + (e.clientY - drag.y) * 0.5));
        redraw(svg, theta, phi);
    });
    const end = () => { drag = null; svg.style.cursor = 'grab'; };
    svg.addEventListener('pointerup', end);
    svg.addEventListener('pointercancel', end);
}
