// Stand-in website script (stubs/): it names the assistant's old port, which the desktop gateway
// rewrites, and shows what the desktop bridge answers.
var assistant = "http://127.0.0.1:17863";
var line = document.getElementById("bridge");
if (window.ceramicDesktopReady) window.ceramicDesktopReady.then(function () { line.textContent = "本地助手 " + assistant + " 已连接，配对码 " + window.ceramicDesktopPair; }, function (e) { line.textContent = "桥接失败：" + e; });
else line.textContent = "本地助手：" + assistant;
