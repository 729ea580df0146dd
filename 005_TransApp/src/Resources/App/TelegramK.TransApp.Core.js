// TelegramK 页面的选择器（TransApp.js 按它们找输入框、发送按钮、消息与联系人）
window.TransApp.sel = { input: '.input-message-input[contenteditable]', send: '.btn-send', message: '.bubble', text: '.message', outgoing: '.is-out', contact: '.chat-info .peer-title', group: '.chat-info .group-status', me: '.sidebar-header .peer-title', unread: '.dialog-subtitle-badge-unread', chat: '.chatlist .peer-title' };
