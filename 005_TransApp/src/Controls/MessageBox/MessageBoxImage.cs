/*
 * Chooses the icon glyph: Hand draws a red cross and Question a blue question mark.
 */
namespace TransApp.Controls.MessageBox
{
    public enum MessageBoxImage
    {
        None,
        Question,
        //错误
        Hand
    }
}
