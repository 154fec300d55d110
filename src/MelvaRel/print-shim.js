// MelvaRel's print shim: in the app, window.print() opens no print box. It posts the
// printed document to MelvaRel instead, which prints it on the bill printer.
// Runs in every dashboard page, right after window.__melvaRelConfig is set.
(function () {
    'use strict';
    if (!window.chrome || !window.chrome.webview) return;

    // The whole document as the page shows it, with image addresses made absolute.
    function markup(doc) {
        var type = doc.doctype ? '<!doctype ' + doc.doctype.name + '>' : '';
        return type + doc.documentElement.outerHTML.replace(/(<img\b[^>]*?\ssrc=")([^"]*)"/gi, function (all, start, src) {
            try { return start + new URL(src.replace(/&amp;/g, '&'), doc.baseURI).href.replace(/&/g, '&amp;') + '"'; }
            catch (e) { return all; }
        });
    }

    function patch(win) {
        try {
            if (win && !win.print.__melvaRel) {
                var print = function () {
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'print', html: markup(win.document) }));
                };
                print.__melvaRel = true;
                win.print = print;
            }
        } catch (e) { /* another origin's frame: not ours to print */ }
    }

    patch(window);
    // A bill printed from a same-origin frame: each time the page reaches the frame's window.
    var frame = window.HTMLIFrameElement && Object.getOwnPropertyDescriptor(window.HTMLIFrameElement.prototype, 'contentWindow');
    if (frame && frame.get) {
        Object.defineProperty(window.HTMLIFrameElement.prototype, 'contentWindow', {
            configurable: true,
            enumerable: frame.enumerable,
            get: function () {
                var win = frame.get.call(this);
                patch(win);
                return win;
            }
        });
    }
})();
