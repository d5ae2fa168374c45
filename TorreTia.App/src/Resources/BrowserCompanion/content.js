// Reads what this page's media element is playing and hands it to background.js.
function report() {
  const all = Array.from(document.querySelectorAll("audio, video"));
  const media = all.find(m => !m.paused && !m.ended) || all[0];
  if (!media) return;
  const meta = navigator.mediaSession && navigator.mediaSession.metadata;
  chrome.runtime.sendMessage({
    title: meta && meta.title ? meta.title : document.title,
    artist: meta && meta.artist ? meta.artist : "",
    url: location.href,
    playing: !media.paused && !media.ended
  });
}

// play and pause don't bubble, so they are caught on the way down. TorreTia forgets a page
// after two minutes, so a playing page reports again every 30 seconds.
document.addEventListener("play", report, true);
document.addEventListener("pause", report, true);
setInterval(report, 30000);
