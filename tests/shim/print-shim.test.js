// print-shim.js in a fake window: print() posts the printed document instead of a print box.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

const shim = fs.readFileSync(path.join(__dirname, '../../src/MelvaRel/print-shim.js'), 'utf8');

function page(html, baseURI) {
    return { document: { doctype: { name: 'html' }, documentElement: { outerHTML: html }, baseURI } };
}

function load() {
    const posted = [];
    const window = page('<html><head><style>body { width: 48mm }</style></head><body><div>Tea</div>' +
        '<img class="logo" src="/img/logo.png?v=1&amp;s=2"><img class="qr" src="data:image/png;base64,AAAA"></body></html>',
        'https://wellano.example/bills/7');
    window.chrome = { webview: { postMessage: (m) => posted.push(JSON.parse(m)) } };
    window.print = () => assert.fail('the print box opened');
    const frameWindows = new Map();
    window.HTMLIFrameElement = function () {};
    Object.defineProperty(window.HTMLIFrameElement.prototype, 'contentWindow', {
        configurable: true, enumerable: true, get() { return frameWindows.get(this); }
    });
    vm.runInNewContext(shim, { window, URL, JSON, Object });
    return { window, posted, frameWindows };
}

test('print() posts the whole bill with absolute image addresses', () => {
    const { window, posted } = load();
    window.print();
    assert.strictEqual(posted.length, 1);
    assert.strictEqual(posted[0].type, 'print');
    assert.strictEqual(posted[0].html,
        '<!doctype html><html><head><style>body { width: 48mm }</style></head><body><div>Tea</div>' +
        '<img class="logo" src="https://wellano.example/img/logo.png?v=1&amp;s=2">' +
        '<img class="qr" src="data:image/png;base64,AAAA"></body></html>');
});

test('a bill printed from a same-origin frame posts the frame\'s document', () => {
    const { window, posted, frameWindows } = load();
    const frame = new window.HTMLIFrameElement();
    frameWindows.set(frame, Object.assign(page('<html><body><img src="qr.png"></body></html>', 'https://wellano.example/bills/'),
        { print: () => assert.fail('the print box opened') }));
    frame.contentWindow.print();
    assert.deepStrictEqual(posted, [{ type: 'print', html: '<!doctype html><html><body><img src="https://wellano.example/bills/qr.png"></body></html>' }]);
});
