/*
 * Chooses the button set: OK shows one button, and the other two add a second button that maps to
 * Cancel.
 */
namespace TransApp.Controls.MessageBox
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNo
    }
}
