/*
 * Holds the bindable display values of one quick reply in a list, stored through CPF's GetValue
 * and SetValue. Type is a byte and Image a CPF drawing image, where QuickReplyModel keeps both as
 * strings.
 */
using CPF;
using CPF.Drawing;

namespace TransApp.ViewModel
{
    public class QuickReplyItemVM : CpfObject
    {
        public QuickReplyItemVM()
        {
        }

        public string Name
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string Label
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public byte Type
        {
            get => (byte)GetValue();
            set => SetValue(value);
        }

        public string Content
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public Image Image
        {
            get => (Image)GetValue();
            set => SetValue(value);
        }

        public bool IsPublic
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }
    }
}
