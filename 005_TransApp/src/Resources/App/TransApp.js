// 网页账户里供 BaseApp 调用的接口（占位：只有接口，没有对页面的操作）
window.TransApp = {
  UserSettingsManager: { setGlobalSettings: function (s) { }, setUserSetting: function (user, name, value) { } },
  SendWebMessage: function () { }, InputDomFocus: function () { }, showTransMsg: function (show, text) { },
  currentUserName: function () { return ""; }, getUnreadMessageCount: function () { return 0; }, allContacts: function () { return "[]"; },
  OnPlaceholderChanged: function () { }, addAndSendMsgToChat: function (to, msg) { },
  updateOutgoingTextColor: function (c) { }, updateOutgoingTextFontSize: function (s) { }, showImagesByName: function (b) { }
};
window.TransApptimer = function () { };
