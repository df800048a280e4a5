// Runs before the page's own scripts in every document: tells the page it runs inside the desktop
// program and passes messages both ways through window.chrome.webview.
(function () {
    var webview = window.chrome && window.chrome.webview;
    if (!webview) return;
    window.desktopBridge = {
        post: function (message) { webview.postMessage(message); },
        listen: function (handler) { webview.addEventListener('message', function (event) { handler(event.data); }); }
    };
})();
