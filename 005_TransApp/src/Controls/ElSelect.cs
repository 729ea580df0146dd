using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>Element 风格下拉框</summary>
    public class ElSelect : ComboBox
    {
    }
}
