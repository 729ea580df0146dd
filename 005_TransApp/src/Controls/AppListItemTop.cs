/*
 * Reuses the account row in its compact layout by forcing Compact to true.
 */
namespace TransApp.Controls
{
    /// <summary>账户列表置顶时（横向）的一项</summary>
    public class AppListItemTop : AppListItem
    {
        protected override bool Compact => true;
    }
}
