// Telegram 页面的选择器（TransApp.js 按它们找输入框、发送按钮、消息与联系人）
window.TransApp.sel = { input: '#editable-message-text', send: 'button.send', message: '.Message', text: '.text-content', outgoing: '.own', contact: '.MiddleHeader .fullName', group: '.MiddleHeader .group-status', me: '.LeftMainHeader .fullName', unread: '.chat-list .ChatBadge:not(.muted)', chat: '.chat-list .ListItem .fullName' };
