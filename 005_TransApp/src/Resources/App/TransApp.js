// 网页账户里供 BaseApp 调用的接口 window.TransApp；页面一侧调用 BaseAppVM 的 [JSFunction]（window.方法名）
// 各应用的 <App>.TransApp.Core.js 给出 TransApp.sel（输入框、发送按钮、消息、联系人、未读等选择器），<App>.TransApp.js 可改写个别函数
(function () {
  var T = window.TransApp = window.TransApp || {};
  var $ = function (s, r) { return s ? (r || document).querySelector(s) : null; };
  var $$ = function (s, r) { return s ? Array.prototype.slice.call((r || document).querySelectorAll(s)) : []; };
  var call = function (name) { var f = window[name]; return typeof f === 'function' ? f.apply(window, [].slice.call(arguments, 1)) : undefined; };
  T.sel = T.sel || {};
  T.ConfirmationMessage = null;
  T.UserSettingsManager = {
    global: {}, users: {},
    setGlobalSettings: function (s) { for (var k in s) this.global[k] = s[k]; },
    setUserSetting: function (user, name, value) { (this.users[user] = this.users[user] || {})[name] = value; },
    get: function (name) { var u = this.users[T.currentContact()]; return u && name in u ? u[name] : this.global[name]; }
  };
  T.input = function () { return $(T.sel.input); };
  T.inputText = function () { var i = T.input(); return i ? (i.value !== undefined ? i.value : i.innerText).trim() : ''; };
  T.currentContact = function () { var h = $(T.sel.contact); return h ? h.textContent.trim() : ''; };
  T.InputDomFocus = function () { var i = T.input(); if (i) i.focus(); };
  T.SendWebMessage = function () {
    var b = $(T.sel.send);
    if (b) { b.click(); return; }
    var i = T.input();
    if (i) i.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', keyCode: 13, bubbles: true }));
  };
  T.showTransMsg = function (show, text) {
    var d = $('#transapp-preview');
    if (!d) { d = document.createElement('div'); d.id = 'transapp-preview'; d.style.cssText = 'position:fixed;bottom:70px;right:20px;padding:4px 8px;background:#fff;border:1px solid #11998E;z-index:9999'; document.body.appendChild(d); }
    d.textContent = text || ''; d.style.display = show ? 'block' : 'none';
  };
  T.currentUserName = function () { var e = $(T.sel.me); return e ? (e.getAttribute('title') || e.textContent).trim() : 'error'; };
  T.getUnreadMessageCount = function () { return $$(T.sel.unread).reduce(function (n, e) { return n + (parseInt(e.textContent, 10) || 1); }, 0); };
  T.allContacts = function () { return JSON.stringify($$(T.sel.chat).map(function (e) { var n = e.textContent.trim(); return { user: n, text: n, value: n }; })); };
  T.openChat = function (to) { var c = $$(T.sel.chat).filter(function (e) { return e.textContent.trim() === to; })[0]; if (c) c.click(); return !!c; };
  T.setInput = function (text) {
    var i = T.input(); if (!i) return;
    i.focus();
    if (i.value !== undefined) i.value = text; else { document.execCommand('selectAll'); document.execCommand('insertText', false, text); }
    i.dispatchEvent(new Event('input', { bubbles: true }));
  };
  T.addAndSendMsgToChat = function (to, msg) { if (T.openChat(to)) setTimeout(function () { T.setInput(msg); T.ConfirmationMessage = msg; T.SendWebMessage(); }, 800); };
  T.OnPlaceholderChanged = function () {
    var i = T.input(); if (!i) return;
    var p = T.UserSettingsManager.get('TranslateSend') ? '输入中文，回车翻译为' + (T.UserSettingsManager.get('SendLangTarget') || '') + '后发送' : '';
    i.setAttribute(i.value !== undefined ? 'placeholder' : 'aria-placeholder', p);
  };
  T.style = function () { var g = T.UserSettingsManager.global; return 'color:' + (g.color || '#417505') + ';font-size:' + (parseInt(g.fontSize, 10) || 14) + 'px'; };
  T.updateOutgoingTextColor = function (c) { $$('.transapp-trans').forEach(function (e) { e.style.color = c; }); };
  T.updateOutgoingTextFontSize = function (s) { $$('.transapp-trans').forEach(function (e) { e.style.fontSize = s; }); };
  T.showImagesByName = function (show) { $$('.transapp-ai').forEach(function (e) { e.style.display = show ? '' : 'none'; }); };
  // 回车发送前：拦截中文 / 发送前确认 / 翻译成发送语言（译文放回输入框，再回车才发出）
  T.onKeyDown = function (e) {
    if (e.key !== 'Enter' || e.shiftKey || !e.isTrusted) return;
    var text = T.inputText();
    if (!text || text === T.ConfirmationMessage) { T.ConfirmationMessage = null; return; }
    var chinese = /[\u4e00-\u9fa5]/.test(text);
    if (chinese && call('TransApp_SendInterceptChinese') && !T.UserSettingsManager.get('TranslateSend')) { e.preventDefault(); e.stopPropagation(); call('ForbidChineseInfo', text); return; }
    if (T.UserSettingsManager.get('SendAfterConfirmation')) { e.preventDefault(); e.stopPropagation(); call('SendAfterConfirmationPopup', text); return; }
    if (!T.UserSettingsManager.get('TranslateSend')) return;
    e.preventDefault(); e.stopPropagation();
    var t = call('TranslateHackMessage', text);
    T.setInput(t); T.ConfirmationMessage = t; T.showTransMsg(true, t);
  };
  // 消息下方加译文（C# 按哈希缓存）；AI 回复按钮
  T.scan = function () {
    var contact = T.currentContact();
    if (contact && contact !== T.lastContact) { T.lastContact = contact; call('TransAppCurrentInfo', contact); }
    $$(T.sel.message).forEach(function (m) {
      if (m.getAttribute('data-transapp')) return;
      var text = ($(T.sel.text, m) || m).textContent.trim();
      if (!text) return;
      m.setAttribute('data-transapp', '1');
      var out = T.sel.outgoing ? m.matches(T.sel.outgoing) || !!m.closest(T.sel.outgoing) : false;
      var d = document.createElement('div'); d.className = 'transapp-trans'; d.style.cssText = T.style();
      d.textContent = call('TransApp_GetMessageFromDB', text, contact, !!$(T.sel.group), false, out, false) || '';
      m.appendChild(d);
      if (!out) {
        var a = document.createElement('span'); a.className = 'transapp-ai'; a.textContent = ' AI';
        a.style.display = T.UserSettingsManager.get('aiReply') ? '' : 'none';
        a.onclick = function () { call('TransApp_AIReply', text, d.textContent); };
        d.appendChild(a);
      }
    });
  };
  window.TransApptimer = function () {
    if (T.timer) return;
    document.addEventListener('keydown', function (e) { if (T.input() && T.input().contains(e.target)) T.onKeyDown(e); }, true);
    T.timer = setInterval(T.scan, 1000);
    call('TransAppLoadFinished');
  };
})();
