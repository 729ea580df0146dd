namespace TransApp.SupabaseClient.Models.RealTime
{
    /// <summary>
    /// 005 的 CustomerCenterVM 引用了此命名空间（未用其中的类型），此类只为让命名空间存在
    /// </summary>
    public static class RealTimeNamespace
    {
    }
}
