/*
 * Turns the microphone authorization state into a boolean task. Authorized answers true at once;
 * denied, restricted and any unlisted status answer false. Only an undetermined state shows the
 * system prompt, and its callback completes the task.
 */
using AVFoundation;
using System.Threading.Tasks;

namespace WelvoTecApp.OSX
{
    public static class MacMicrophonePermission
    {
        public static Task<bool> RequestAccessAsync()
        {
            var status = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Audio);
            switch (status)
            {
                case AVAuthorizationStatus.Authorized:
                    return Task.FromResult(true);
                case AVAuthorizationStatus.Denied:
                case AVAuthorizationStatus.Restricted:
                    return Task.FromResult(false);
                case AVAuthorizationStatus.NotDetermined:
                {
                    // Completed from the system callback, so the returned task finishes only after
                    // the user answers the prompt.
                    var tcs = new TaskCompletionSource<bool>();
                    AVCaptureDevice.RequestAccessForMediaType(AVAuthorizationMediaType.Audio, granted =>
                    {
                        tcs.TrySetResult(granted);
                    });
                    return tcs.Task;
                }
                default:
                    return Task.FromResult(false);
            }
        }
    }
}
