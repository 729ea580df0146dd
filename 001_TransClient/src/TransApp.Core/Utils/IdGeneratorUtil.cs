using Yitter.IdGenerator;

namespace TransApp.Core.Utils
{
    public class IdGeneratorUtil
    {
        /// <summary>
        /// Runs once before the first NextId. Every ID then comes from worker 1, with a 6-bit
        /// worker field allowing worker IDs 0 to 63.
        /// </summary>
        static IdGeneratorUtil()
        {
            // 创建 IdGeneratorOptions 对象，请在构造函数中输入 WorkerId：
            var options = new IdGeneratorOptions(1) { WorkerIdBitLength =6 };
            YitIdHelper.SetIdGenerator(options);
        }

        /// <summary>
        /// 生成唯一的 Id。
        /// </summary>
        /// <returns>唯一的 Id 值。</returns>
        public static long NextId()
        {
            return YitIdHelper.NextId();
        }
    }
}
