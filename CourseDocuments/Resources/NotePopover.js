'use strict';
// Note popover. Receives note/confirmCancel/error; sends {session, action, ...} to the reader's
// HandleNotePopoverCommand, which ignores any session but the current one.
(function () {
  var web = window.chrome.webview;
  var $ = function (id) { return document.getElementById(id); };
  var colors = [['blue', '蓝色'], ['green', '绿色'], ['yellow', '黄色'], ['orange', '橙色'], ['purple', '紫色']];
  var note = null, session = '', baseline = '', dirty = false, saving = false, closing = 'close', confirmOk = null, height = 0;

  function send(action, fields) {
    var m = fields || {};
    m.session = session; m.action = action;
    web.postMessage(m);
  }
  colors.forEach(function (c) {
    var label = document.createElement('label'), radio = document.createElement('input'), name = document.createElement('span');
    label.className = 'swatch ' + c[0];
    radio.type = 'radio'; radio.name = 'color'; radio.value = c[0];
    name.textContent = c[1];
    label.append(radio, name);
    $('palette').append(label);
  });
  function color() { var r = $('palette').querySelector('input:checked'); return r ? r.value : ''; }
  function snapshot() { return $('title').value + '\n' + $('text').value + '\n' + color(); }
  function setSaving(on, text) {
    saving = on;
    document.querySelectorAll('button').forEach(function (b) { b.disabled = on; });
    $('formError').textContent = text || '';
  }

  function apply(m) {
    note = m; session = m.session; dirty = false; closing = 'close';
    setSaving(false);
    $('confirm').hidden = true;
    var meta = '第' + m.page + '页 · 仅本人可见';
    $('viewColor').className = 'dot ' + m.color;
    $('viewTitle').textContent = m.title;
    $('viewMeta').textContent = meta;
    $('viewText').textContent = m.text || '未填写笔记内容。';
    $('viewError').textContent = '';
    $('formMeta').textContent = (m.markId ? '编辑笔记 · ' : '做笔记 · ') + meta;
    $('title').value = m.title;
    $('text').value = m.text;
    $('palette').querySelectorAll('input').forEach(function (r) { r.checked = r.value === m.color; });
    $('delete').hidden = !m.markId;
    baseline = snapshot();
    $('view').hidden = m.editing; $('form').hidden = !m.editing;
    if (m.editing) $('text').focus();
    height = 0; size();
    window.__noteApplied = session;
  }
  function ask(text, okText, backText, onOk) {
    confirmOk = onOk;
    $('confirmText').textContent = text;
    $('confirmOk').textContent = okText; $('confirmBack').textContent = backText;
    $('confirm').hidden = false; $('view').hidden = $('form').hidden = true;
  }
  function back() { $('confirm').hidden = true; $('view').hidden = note.editing; $('form').hidden = !note.editing; }
  $('confirmOk').onclick = function () { var ok = confirmOk; back(); ok(); };
  $('confirmBack').onclick = back;

  $('form').oninput = $('form').onchange = function () {
    var d = snapshot() !== baseline;
    if (d !== dirty) { dirty = d; send('dirty', { value: d }); }
  };
  $('form').onsubmit = function (e) {
    e.preventDefault();
    if (saving) return;
    if (!color()) { $('formError').textContent = '请选择一种书签颜色。'; return; }
    send('save', { title: $('title').value, text: $('text').value, color: color() });
    setSaving(true, '正在保存…');
  };
  function leave(action) { if (saving) return; closing = action; send(action); }
  $('edit').onclick = function () { send('edit'); };
  $('close').onclick = function () { leave('close'); };
  $('cancel').onclick = function () { leave('cancel'); };
  $('delete').onclick = function () {
    ask('删除这条私人标记？', '删除', '取消', function () { send('delete'); setSaving(true, '正在删除…'); });
  };
  addEventListener('keydown', function (e) {
    if (e.key !== 'Escape' || !note) return;
    if (!$('confirm').hidden) back(); else leave(note.editing ? 'cancel' : 'close');
  });

  // The host sizes the popover to the content height it is told (clamped to 130–560); each new
  // note starts again from the host's default height.
  function size() {
    var h = Math.ceil($('note').getBoundingClientRect().height);
    if (session && h !== height) { height = h; send('size', { height: h }); }
  }
  new ResizeObserver(size).observe($('note'));

  web.addEventListener('message', function (e) {
    var m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.type === 'note') apply(m);
    else if (m.type === 'confirmCancel' && note) {
      var action = closing;
      closing = 'close';
      ask('记录尚未保存，是否放弃修改？', '放弃修改', '继续编辑', function () { send(action, { discard: true }); });
    } else if (m.type === 'error') {
      setSaving(false);
      if (note && note.editing) $('formError').textContent = m.message; else $('viewError').textContent = m.message;
      if (note) back();
    }
  });
})();
