'use strict';
// Main shell. Messages go to the reader's HandleDesktopCommand() as {action, seq, ...}; answers come back as
// message events: the state object (state: "state"), results paired by seq, and events by type.
(function () {
  var web = window.chrome.webview;
  var $ = function (id) { return document.getElementById(id); };
  var colors = [['blue', '蓝色'], ['green', '绿色'], ['yellow', '黄色'], ['orange', '橙色'], ['purple', '紫色']];
  var s = null, seq = 0, pending = {}, drawn = {}, lastLayout = '', lastServer = null, noticeTimer = 0;
  var popup = { id: null, dirty: false }, notesOpen = false, dialog = null, confirmOk = null, alertShown = {};

  function send(action, fields, done) {
    var m = fields || {};
    m.action = action; m.seq = ++seq;
    if (done) pending[m.seq] = done;
    web.postMessage(m);
  }
  // Results without a callback only surface their failure.
  function result(m) {
    var done = pending[m.seq];
    delete pending[m.seq];
    if (done) done(m); else if (!m.ok) notice(m.message);
  }
  function el(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }
  function button(text, fn, cls) {
    var b = el('button', cls, text);
    b.type = 'button'; b.onclick = fn;
    return b;
  }
  function show(id, on) { $(id).hidden = !on; }
  // Lists are rebuilt only when the data they show has changed, so inputs and scroll survive.
  function changed(key, value) {
    var text = JSON.stringify(value);
    if (drawn[key] === text) return false;
    drawn[key] = text;
    return true;
  }
  function notice(text) {
    if (!text) return;
    var n = $('notice');
    n.textContent = text; n.hidden = false;
    clearTimeout(noticeTimer);
    noticeTimer = setTimeout(function () { n.hidden = true; }, 4000);
  }

  // Modal dialog and the confirmation above it; either one covers the native viewport.
  function openDialog(title, body, actions, onEscape) {
    dialog = { onEscape: onEscape || closeDialog };
    $('dialogTitle').textContent = title;
    $('dialogBody').replaceChildren.apply($('dialogBody'), body);
    $('dialogActions').replaceChildren.apply($('dialogActions'), actions.map(function (a) { return button(a[0], a[1], a[2]); }));
    $('dialogError').textContent = '';
    show('modal', true); layout();
  }
  function closeDialog() { dialog = null; show('modal', false); layout(); }
  function confirmBox(text, okText, onOk, alone) {
    confirmOk = onOk;
    $('confirmText').textContent = text;
    $('confirmOk').textContent = okText;
    show('confirmCancel', !alone); show('confirm', true); layout();
  }
  function closeConfirm() { confirmOk = null; show('confirm', false); layout(); if (s) alerts(); }
  $('confirmOk').onclick = function () { var ok = confirmOk; closeConfirm(); if (ok) ok(); };
  $('confirmCancel').onclick = closeConfirm;

  // Reports where the native page viewport sits, in CSS pixels of this page.
  function layout(force) {
    var covered = !$('modal').hidden || !$('confirm').hidden;
    var r = s && s.loggedIn && s.reading ? $('viewport').getBoundingClientRect() : null;
    var m = { covered: covered, dialog: covered, viewportWidth: innerWidth, viewportHeight: innerHeight,
      x: r ? r.left : 0, y: r ? r.top : 0, width: r ? r.width : 0, height: r ? r.height : 0, maxPageWidth: r ? Math.max(64, Math.min(r.width, 1100)) : 0 };
    var text = JSON.stringify(m);
    if (!force && text === lastLayout) return;
    lastLayout = text;
    send('layout', m);
  }

  function render() {
    var loggedIn = s.loggedIn, reading = loggedIn && s.reading;
    show('login', !loggedIn); show('browser', loggedIn && !reading); show('reading', reading);
    show('signedIn', loggedIn); show('notesToggle', s.learningAvailable);
    show('notes', loggedIn && notesOpen && s.learningAvailable);
    document.body.classList.toggle('busy', s.busy);
    document.body.classList.toggle('maximized', s.maximized);
    $('maximize').textContent = s.maximized ? '❐' : '□';
    $('maximize').title = s.maximized ? '还原' : '最大化';
    $('user').textContent = (loggedIn ? s.user + ' · ' : '') + (s.appVersion ? 'v' + s.appVersion : '');
    var h = s.health;
    show('health', loggedIn && h.attention);
    $('healthText').textContent = h.detail;
    show('discardSync', h.failed > 0);
    $('status').textContent = s.busy && loggedIn ? '正在处理，请稍候。' : s.status;
    if (!loggedIn) renderLogin(); else if (reading) renderReading(); else renderBrowser();
    if (loggedIn) renderNotes();
    if (dialog && dialog.render) dialog.render();
    alerts();
    layout();
  }

  function renderLogin() {
    if (s.server !== lastServer) { lastServer = s.server; $('server').value = s.server; }
    $('loginMessage').textContent = s.loginMessage;
    $('loginButton').disabled = s.busy || s.security;
    $('loginButton').textContent = s.busy ? '正在登录…' : '登录';
    show('accountsButton', s.accounts.length > 0);
    $('savedNotice').textContent = s.savedNotice || '';
  }
  $('loginForm').onsubmit = function (e) {
    e.preventDefault();
    send('login', { server: $('server').value.trim(), username: $('username').value.trim(), password: $('password').value, rememberPassword: $('remember').checked },
      function (m) { if (m.ok) $('password').value = ''; else $('loginMessage').textContent = m.message; });
  };
  function accounts() {
    var body = el('div', 'rows');
    var draw = function () {
      if (!changed('accounts', s.accounts)) return;
      body.replaceChildren.apply(body, s.accounts.map(function (a) {
        var row = el('div', 'row');
        row.append(el('span', 'grow', a.username + (a.hasPassword ? '（已记住密码）' : '')),
          button('使用', function () { send('selectSavedAccount', { id: a.Id }); closeDialog(); }));
        if (a.hasPassword) row.append(button('忘记密码', function () { send('forgetSavedPassword', { id: a.Id }); }));
        row.append(button('删除', function () { confirmBox('删除本机账号 ' + a.username + '？', '删除', function () { send('removeSavedAccount', { id: a.Id }); }); }));
        return row;
      }));
    };
    delete drawn.accounts; draw();
    openDialog('本机账号', [body], [['关闭', closeDialog]]);
    dialog.render = draw;
  }
  $('accountsButton').onclick = accounts;

  function renderBrowser() {
    var c = s.course;
    if (changed('tree', [s.directories, c && c.id, c && c.categoryId])) {
      var list = $('treeList');
      list.replaceChildren();
      if (!s.directories.length) list.append(el('p', 'empty', '暂无已授权课程\n请联系教练授权，然后点击「刷新资料」。'));
      s.directories.forEach(function (d) {
        var b = button(d.courseTitle + ' · ' + d.files + ' 个文件', function () { send('directory', { courseId: d.courseId }); }, 'course');
        b.classList.toggle('active', !!c && c.id === d.courseId && !c.categoryId);
        list.append(b);
        d.categories.forEach(function (x) {
          var item = button(x.title + ' · ' + x.count, function () { send('directory', { courseId: d.courseId, categoryId: x.id }); }, 'category');
          item.classList.toggle('active', !!c && c.id === d.courseId && c.categoryId === x.id);
          list.append(item);
        });
      });
    }
    $('directoryTitle').textContent = !c ? '我的课程' : c.categoryId ? c.courseTitle + ' / ' + c.title : c.courseTitle;
    $('description').textContent = c ? c.description : '';
    if ($('cover').getAttribute('src') !== (s.cover || null)) { if (s.cover) $('cover').src = s.cover; else $('cover').removeAttribute('src'); }
    show('cover', !!s.cover);
    $('includeCategories').parentNode.hidden = !c || !!c.categoryId;
    renderFiles();
  }
  // File search is the page's job: the course (with or without its categories) or one category,
  // then the name filter.
  function renderFiles() {
    var c = s.course, q = $('fileSearch').value.trim().toLowerCase(), all = $('includeCategories').checked;
    var inDirectory = !c ? [] : s.documents.filter(function (d) {
      return d.CourseId === c.id && (c.categoryId ? d.CategoryId === c.categoryId : all || d.CategoryId == null);
    });
    var list = inDirectory.filter(function (d) { return !q || d.Title.toLowerCase().indexOf(q) >= 0; });
    if (!changed('files', [list, c, s.directories.length])) return;
    $('fileCount').textContent = c ? list.length + ' 个文件' : '';
    $('fileEmpty').textContent = !s.directories.length ? '暂无已授权文件，请联系教练后刷新。' : !c ? '选择左侧课程，查看文件。' :
      !inDirectory.length ? '本目录暂无文件\n可以选择左侧其他分类，或刷新资料。' : '没有匹配的文件\n换个名称试试，或清空搜索。';
    show('fileEmpty', !list.length);
    $('fileRows').replaceChildren.apply($('fileRows'), list.map(function (d) {
      var row = el('tr'), open = function () { send('open', { id: d.Id }); };
      [d.Title, d.category, d.format, d.Pages, d.progress + '%'].forEach(function (v) { row.append(el('td', null, String(v))); });
      var cell = el('td'); cell.append(button('打开阅读', open, 'primary')); row.append(cell);
      row.ondblclick = open;
      row.onmouseenter = function () { send('prepareFirstPage', { id: d.Id }); };
      return row;
    }));
  }
  $('fileSearch').oninput = $('includeCategories').onchange = function () { if (s) renderFiles(); };

  function renderReading() {
    $('readingTitle').textContent = s.title;
    $('pageLabel').textContent = s.page;
    var j = s.pagejump, z = s.pdfZoom, f = s.htmlFont;
    show('jumpForm', s.pdfEnabled);
    $('jumpPage').max = j.max;
    if (document.activeElement !== $('jumpPage')) $('jumpPage').value = j.current;
    $('jumpForm').querySelector('button').disabled = !j.available;
    show('zoom', s.pdfEnabled); show('font', s.htmlEnabled);
    $('zoomText').textContent = z.percent + '%';
    $('fontText').textContent = f.percent + '%';
    $('zoom').querySelector('[data-zoom="-1"]').disabled = !z.canDecrease;
    $('zoom').querySelector('[data-zoom="1"]').disabled = !z.canIncrease;
    $('zoom').querySelector('[data-zoom="fit"]').disabled = z.fit;
    $('font').querySelector('[data-zoom="-1"]').disabled = !f.available || !f.canDecrease;
    $('font').querySelector('[data-zoom="1"]').disabled = !f.available || !f.canIncrease;
    $('font').querySelector('[data-zoom="fit"]').disabled = !f.available || f.percent === 100;
    show('continueReading', s.canResume);
    show('noteTools', s.learningAvailable);
    $('noteCount').textContent = s.navigation.remaining ? s.navigation.remaining + ' 条笔记' : '';
    document.querySelector('[data-step="-1"]').disabled = !s.navigation.previousId;
    document.querySelector('[data-step="1"]').disabled = !s.navigation.nextId;
    $('viewportText').textContent = s.ready ? '' : '正在打开文档…';
    renderScroll();
  }
  $('jumpForm').onsubmit = function (e) {
    e.preventDefault();
    var page = Number($('jumpPage').value);
    if (!Number.isInteger(page) || page < 1 || page > s.pagejump.max) { notice('请输入1到' + s.pagejump.max + '之间的整数页码。'); return; }
    send('pageJump', { documentId: s.current, version: s.version, page: page });
    $('jumpPage').blur();
  };
  document.querySelectorAll('[data-zoom]').forEach(function (b) {
    b.onclick = function () {
      var v = b.getAttribute('data-zoom');
      send('pageZoom', v === 'fit' ? { direction: 0, fit: true } : { direction: Number(v) });
    };
  });
  document.querySelectorAll('[data-step]').forEach(function (b) {
    b.onclick = function () { send('stepNote', { direction: Number(b.getAttribute('data-step')) }); };
  });
  document.querySelectorAll('[data-do]').forEach(function (b) {
    b.onclick = function () { send(b.getAttribute('data-do')); };
  });

  // The native page viewport hides its scrollbars; this track stands in for them.
  function renderScroll() {
    var p = s.pdfScroll, track = $('scrollTrack');
    show('scrollTrack', s.pdfEnabled && p.maximum > 0);
    if (track.hidden) return;
    var visible = $('viewport').clientHeight * devicePixelRatio, height = track.clientHeight;
    var thumb = Math.max(24, height * visible / (visible + p.maximum));
    $('scrollThumb').style.height = thumb + 'px';
    $('scrollThumb').style.top = (height - thumb) * p.top / p.maximum + 'px';
  }
  function scrollTo(e) {
    var r = $('scrollTrack').getBoundingClientRect();
    send('imageScroll', { top: Math.min(1, Math.max(0, (e.clientY - r.top) / r.height)) * s.pdfScroll.maximum });
  }
  $('scrollTrack').onpointerdown = function (e) { this.setPointerCapture(e.pointerId); scrollTo(e); };
  $('scrollTrack').onpointermove = function (e) { if (this.hasPointerCapture(e.pointerId)) scrollTo(e); };

  function renderNotes() {
    var q = $('noteSearch').value.trim().toLowerCase(), only = $('notesCurrent').checked;
    var marks = s.marks.filter(function (m) {
      return (!only || m.documentId === s.current) && (!q || (m.title + '\n' + m.text + '\n' + m.documentTitle).toLowerCase().indexOf(q) >= 0);
    });
    if (!changed('notes', [marks, popup])) return;
    var list = $('noteList');
    list.replaceChildren();
    if (!marks.length) list.append(el('p', 'empty', '暂无笔记'));
    marks.forEach(function (m) {
      var item = el('div', 'note ' + m.color);
      item.classList.toggle('active', popup.id === m.id);
      item.append(el('strong', null, m.title + (popup.id === m.id && popup.dirty ? '（未保存）' : '')),
        el('p', 'muted', m.documentTitle + ' · 第' + m.page + '页 · ' + m.percent + '%'), el('p', null, m.text || '未填写内容'));
      if (m.sourceText) item.append(el('p', 'muted', '“' + m.sourceText + '”'));
      if (!m.canRead) item.append(el('p', 'muted', '正文授权已失效；可查看、编辑私人记录。'));
      else if (!m.positioned) item.append(el('p', 'muted', '旧版本位置需要核对，请选择「重新定位」。'));
      var actions = el('div', 'actions');
      actions.append(button('查看', function () { send('viewNote', { id: m.id }); }), button('编辑', function () { editor(m); }));
      if (m.canRead) actions.append(m.positioned ? button('定位', function () { send('jump', { id: m.id }); }) : button('重新定位', function () { send('relocate', { id: m.id }); }));
      actions.append(button('删除', function () { confirmBox('删除这条私人标记？', '删除', function () { send('deleteNote', { id: m.id }); }); }));
      item.append(actions);
      list.append(item);
    });
  }
  $('noteSearch').oninput = $('notesCurrent').onchange = function () { if (s) renderNotes(); };
  $('notesToggle').onclick = function () { notesOpen = !notesOpen; render(); };
  $('notesClose').onclick = function () { notesOpen = false; render(); };

  // Edits a note in a dialog. editNote makes it the reader's note being edited; its popover stays
  // hidden while the dialog is open and is dropped with cancelNote when the dialog closes.
  function editor(m) {
    var title = el('input'), text = el('textarea'), palette = el('div', 'palette'), dirty = false;
    title.maxLength = 120; title.value = m.title; title.placeholder = '笔记标题';
    text.maxLength = 5000; text.value = m.text; text.placeholder = '笔记内容（可留空）';
    colors.forEach(function (c) {
      var label = el('label', 'swatch ' + c[0]), radio = el('input');
      radio.type = 'radio'; radio.name = 'color'; radio.value = c[0]; radio.checked = c[0] === m.color;
      label.append(radio, el('span', null, c[1]));
      palette.append(label);
    });
    var color = function () { var r = palette.querySelector('input:checked'); return r ? r.value : ''; };
    var snapshot = function () { return title.value + '\n' + text.value + '\n' + color(); }, baseline = snapshot();
    title.oninput = text.oninput = palette.onchange = function () {
      if (dirty !== (snapshot() !== baseline)) { dirty = !dirty; send('dirty', { value: dirty }); }
    };
    var close = function () { send('cancelNote'); closeDialog(); };
    var cancel = function () { if (dirty) confirmBox('记录尚未保存，是否放弃修改？', '放弃修改', close); else close(); };
    var save = function () {
      if (!color()) { $('dialogError').textContent = '请选择一种书签颜色。'; return; }
      send('saveNote', { title: title.value, text: text.value, color: color() }, function (r) { if (!r.ok) $('dialogError').textContent = r.message; });
    };
    openDialog('编辑笔记', [el('p', 'muted', m.documentTitle + ' · 第' + m.page + '页 · 仅本人可见'), title, palette, text], [['保存', save, 'primary'], ['取消', cancel]], cancel);
    dialog.editor = true;
    send('editNote', { id: m.id }, function (r) { if (!r.ok && dialog && dialog.editor) { closeDialog(); notice(r.message); } });
    title.focus();
  }

  function diagnostics() {
    var table = el('div', 'rows');
    table.append(el('p', 'muted', '正在检查连接…'));
    openDialog('连接检查', [table], [['复制诊断信息', function () {
      send('copyDiagnostics', {}, function (r) { if (r.ok) notice('诊断信息已复制。'); else $('dialogError').textContent = r.message; });
    }], ['关闭', closeDialog]]);
    dialog.report = table;
    send('diagnostics', {}, function (r) { if (!r.ok && dialog && dialog.report) $('dialogError').textContent = r.message; });
  }
  $('diagnose').onclick = diagnostics;
  function report(r) {
    if (!dialog || !dialog.report || !r) return;
    var names = [['Version', '版本'], ['CheckedAt', '检查时间'], ['Environment', '本机环境'], ['Network', '网络'], ['Service', '服务'], ['ServerVersion', '服务版本'],
      ['Session', '登录状态'], ['Code', '诊断代码'], ['Advice', '建议'], ['LastFailure', '最近失败'], ['LastFailureAt', '失败时间']];
    dialog.report.replaceChildren.apply(dialog.report, names.map(function (n) {
      var row = el('div', 'row');
      row.append(el('span', 'label', n[1]), el('span', 'grow', r[n[0]] || '—'));
      return row;
    }));
  }

  $('discardSync').onclick = function () {
    confirmBox('丢弃本机同步失败的记录？丢弃后无法恢复。', '丢弃', function () { send('discardFailedSync', { confirmed: true }); });
  };
  // Session and protection alerts stay until acknowledged with their own id.
  function alerts() {
    if (!$('confirm').hidden) return;
    [['sessionAlert', 'acknowledgeSession'], ['protection', 'acknowledgeProtection']].forEach(function (a) {
      var alert = s[a[0]];
      if (!alert.id || alertShown[a[0]] === alert.id || !$('confirm').hidden) return;
      alertShown[a[0]] = alert.id;
      confirmBox(alert.text, '知道了', function () { send(a[1], { id: alert.id }); }, true);
    });
  }

  document.querySelectorAll('[data-window]').forEach(function (b) {
    b.onclick = function () { send('window', { value: b.getAttribute('data-window') }); };
  });
  $('titlebar').onmousedown = function (e) { if (e.button === 0 && !e.target.closest('button, input')) send('drag'); };
  $('titlebar').ondblclick = function (e) { if (!e.target.closest('button, input')) send('window', { value: 'maximize' }); };
  document.querySelectorAll('[data-edge]').forEach(function (edge) {
    edge.onmousedown = function (e) { if (e.button === 0) send('resize', { edge: Number(edge.getAttribute('data-edge')) }); };
  });
  addEventListener('resize', function () { layout(); if (s && s.reading) renderScroll(); });

  web.addEventListener('message', function (e) {
    var m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.state === 'state') { s = m; render(); return; }
    switch (m.type) {
      case 'result': result(m); break;
      case 'notice': notice(m.text || m.message); break;
      case 'readingError': notice(m.message); break;
      case 'layout-request': layout(true); break;
      case 'loginFill':
        $('server').value = m.server; $('username').value = m.username; $('password').value = m.password; $('remember').checked = m.remember;
        break;
      case 'showAccountPicker': if (s && s.accounts.length) accounts(); break;
      case 'confirmClose': if (!$('confirm').hidden && $('confirmCancel').hidden) alertShown = {}; confirmBox('记录尚未保存，是否放弃修改？', '放弃并关闭', function () { send('window', { value: 'closeApproved' }); }); break;
      case 'escape':
        if (!$('confirm').hidden) { if ($('confirmCancel').hidden) $('confirmOk').onclick(); else closeConfirm(); }
        else if (dialog) dialog.onEscape();
        else if (notesOpen) { notesOpen = false; render(); }
        else send('closeContext');
        break;
      case 'editorClosed': if (dialog && dialog.editor) { send('cancelNote'); closeDialog(); } break;
      case 'popupState': popup = { id: m.id, dirty: m.dirty }; if (s && s.loggedIn) renderNotes(); break;
      case 'contextChoice': send(m.choice === 'note' ? 'contextNote' : 'contextResume', { session: m.session }); break;
      case 'diagnosticsReport': report(m.report); break;
    }
  });
  window.__desktopReady = true;
})();
