/*
 * An immutable text/value pair for combo items; ToString gives Text's string form, or null when
 * Text is null.
 */
namespace TransApp.View
{
    /// <summary>
    /// 下拉项：显示 Text（DisplayMemberPath="Text"），取值 Value（SelectedValuePath="Value"）
    /// </summary>
    class ComboItem<T1, T2>
    {
        public ComboItem(T1 text, T2 value)
        {
            Text = text;
            Value = value;
        }

        public T1 Text { get; }
        public T2 Value { get; }

        public override string ToString() => Text?.ToString();
    }
}
