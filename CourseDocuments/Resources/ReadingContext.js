'use strict';
// Reading context menu. The reader sends {type: "context", session}; a choice goes back as
// {session, choice} with choice close, note or resume.
(function () {
  var web = window.chrome.webview, session = '';
  function choose(choice) { if (session) web.postMessage({ session: session, choice: choice }); }
  document.querySelectorAll('[data-choice]').forEach(function (b) {
    b.onclick = function () { choose(b.getAttribute('data-choice')); };
  });
  addEventListener('keydown', function (e) { if (e.key === 'Escape') choose('close'); });
  web.addEventListener('message', function (e) {
    var m = e.data;
    if (!m || m.type !== 'context') return;
    session = m.session;
    window.__contextApplied = session;
    document.querySelector('[data-choice]').focus();
  });
})();
