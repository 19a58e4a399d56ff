// What a Wallpaper Engine web wallpaper expects from its host: its user properties handed to
// window.wallpaperPropertyListener.applyUserProperties, and an audio listener it may register.
// Loaded first in the wallpaper's own page, served from /we/<project id>/….
(function () {
  "use strict";
  const id = decodeURIComponent(location.pathname.split("/")[2] || "");
  // No audio reaches a page here; the registration is accepted so the wallpaper runs on.
  window.wallpaperRegisterAudioListener = function (listener) { window.__edgeosAudioListener = listener; };
  window.wallpaperRegisterMediaStatusListener = function () {};

  const props = fetch("/we-props/" + encodeURIComponent(id)).then(r => r.ok ? r.json() : {}).catch(() => ({}));
  function apply() {
    props.then(p => {
      const l = window.wallpaperPropertyListener;
      if (l && typeof l.applyUserProperties === "function") l.applyUserProperties(p);
    });
  }
  // The page's own scripts set the listener up; they have run by the time it has loaded.
  if (document.readyState === "complete") apply();
  else window.addEventListener("load", apply);
})();
