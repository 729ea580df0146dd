// Line 页面：沿用 TransApp.js 的通用实现（只在选择器不够时改写函数）
window.TransApp.app = 'Line';
