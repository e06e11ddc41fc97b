// Browser camera: getUserMedia preview, JPEG photos with thumbnails, MediaRecorder video.
let video = null, stream = null, maxHeight = 720, facing = 'environment', cameraCount = 0;
let recorder = null, chunks = [];
let lastPhoto = null, lastThumb = null, lastVideo = null;

async function open() {
    if (stream) stream.getTracks().forEach(t => t.stop());
    stream = await navigator.mediaDevices.getUserMedia({
        video: { facingMode: facing, height: { ideal: maxHeight } },
        audio: false
    });
    video.srcObject = stream;
    video.muted = true;
    video.play().catch(() => { /* the preview starts once the element may play */ });
    if (!video.videoWidth) await new Promise(r => video.addEventListener('loadedmetadata', r, { once: true }));
    const devices = await navigator.mediaDevices.enumerateDevices();
    cameraCount = devices.filter(d => d.kind === 'videoinput').length;
    return { width: video.videoWidth, height: video.videoHeight, cameraCount };
}

export function start(videoEl, maxVideoHeight) {
    video = videoEl;
    maxHeight = maxVideoHeight || 720;
    return open();
}

export function switchCamera() {
    facing = facing === 'environment' ? 'user' : 'environment';
    return open();
}

// Draws the current frame scaled so its longer side is at most maxDim, as a JPEG Blob.
function frame(maxDim, quality) {
    const w = video.videoWidth, h = video.videoHeight;
    const k = Math.min(1, maxDim / Math.max(w, h));
    const c = document.createElement('canvas');
    c.width = Math.round(w * k);
    c.height = Math.round(h * k);
    c.getContext('2d').drawImage(video, 0, 0, c.width, c.height);
    return new Promise(r => c.toBlob(b => r({ blob: b, width: c.width, height: c.height }), 'image/jpeg', quality / 100));
}

export async function takePhoto(photoMaxDim, jpegQ, thumbDim, thumbQ) {
    const photo = await frame(photoMaxDim, jpegQ);
    lastPhoto = photo.blob;
    lastThumb = (await frame(thumbDim, thumbQ)).blob;
    return { width: photo.width, height: photo.height };
}

export function getLastPhotoBlob() { return lastPhoto; }
export function getLastThumbBlob() { return lastThumb; }
export function getLastVideoBlob() { return lastVideo; }

export function startRecording() {
    chunks = [];
    const type = ['video/mp4', 'video/webm;codecs=vp9', 'video/webm'].find(t => MediaRecorder.isTypeSupported(t));
    recorder = new MediaRecorder(stream, type ? { mimeType: type } : undefined);
    recorder.ondataavailable = e => { if (e.data.size) chunks.push(e.data); };
    recorder.start(1000);
}

export async function stopRecording(thumbDim, thumbQ) {
    const rec = recorder;
    recorder = null;
    await new Promise(r => { rec.onstop = r; rec.stop(); });
    const mimeType = rec.mimeType || 'video/webm';
    lastVideo = new Blob(chunks, { type: mimeType });
    chunks = [];
    lastThumb = (await frame(thumbDim, thumbQ)).blob;
    return { mimeType, width: video.videoWidth, height: video.videoHeight };
}

export function dispose() {
    if (recorder && recorder.state !== 'inactive') recorder.stop();
    recorder = null;
    if (stream) stream.getTracks().forEach(t => t.stop());
    stream = null;
    if (video) video.srcObject = null;
    video = null;
    lastPhoto = lastThumb = lastVideo = null;
}
