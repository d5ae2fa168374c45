// Posts what content.js reports to TorreTia's loopback listener while the page is playing.
chrome.runtime.onMessage.addListener(message => {
  if (!message.playing) return;
  const title = message.artist ? message.title + " - " + message.artist : message.title;
  fetch("http://127.0.0.1:17881/now-playing", {
    method: "POST",
    headers: { "Content-Type": "application/json" },
    body: JSON.stringify({ url: message.url, title: title })
  }).catch(() => {});
});
