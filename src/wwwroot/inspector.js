// Takes the view to the DevTools front end (wwwroot/inspector, served over http) for a page's WebSocket
// debugger URL: ws://host:port/path becomes inspector.html?ws=host:port/path, wss:// becomes wss=.
function inspector(url) {
    const target = new URL(url);
    const scheme = target.protocol === 'wss:' ? 'wss' : 'ws';
    location.href = 'http://' + location.host + '/inspector.html?' + scheme + '=' + target.host + target.pathname + target.search;
}
