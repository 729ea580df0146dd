namespace TransApp.Controls.MessageBox
{
    /// <summary>确定/是 为 OK，取消/否/关闭 为 Cancel</summary>
    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }
}
