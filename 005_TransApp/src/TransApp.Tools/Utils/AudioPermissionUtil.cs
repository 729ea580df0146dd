/*
 * Checks microphone permission by looking up a platform-specific permission class at run time
 * instead of referencing it, so this code compiles without that assembly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TransApp.Utils
{
    static class AudioPermissionUtil
    {
        /// <summary>
        /// 确认可以使用麦克风。macOS 下反射调用启动程序的 WelvoTecApp.OSX.MacMicrophonePermission.RequestAccessAsync()；
        /// 找不到该类型（其他平台）时视为允许。
        /// </summary>
        public static async Task<bool> EnsureMicrophoneAccessAsync()
        {
            // Scans every loaded assembly and takes the first one that contains the type; only a
            // public static RequestAccessAsync is accepted.
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("WelvoTecApp.OSX.MacMicrophonePermission", throwOnError: false))
                .FirstOrDefault(t => t != null)
                ?.GetMethod("RequestAccessAsync", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method == null)
                return true;
            // The cast assumes the method returns Task<bool>; its awaited value is the answer.
            return await (Task<bool>)method.Invoke(null, null);
        }
    }
}
