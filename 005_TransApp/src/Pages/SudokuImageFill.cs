/*
 * Texture fill whose constructor sets Fill stretching, so by default the source image is stretched
 * over the painted area.
 */
using CPF.Drawing;

namespace TransApp.View
{
    /// <summary>
    /// 九宫格图片填充（聊天气泡背景）：四角保持原样，边和中间拉伸
    /// </summary>
    class SudokuImageFill : TextureFill
    {
        public SudokuImageFill(string source) : base(source)
        {
            Stretch = CPF.Controls.Stretch.Fill;
        }
    }
}
