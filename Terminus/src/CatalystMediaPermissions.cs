/*
 * Asks for camera access, then microphone access, and completes one task with true only when both
 * are granted.
 */
using System.Threading.Tasks;
using AVFoundation;
using UIKit;

public static class CatalystMediaPermissions {
    public static Task<bool> EnsureAsync() {
        var tcs = new TaskCompletionSource<bool>();

        AVCaptureDevice.RequestAccessForMediaType(AVAuthorizationMediaType.Video, grantedVideo => {
            // A camera denial resolves false without asking for the microphone.
            if (!grantedVideo) { tcs.TrySetResult(false); return; }
            AVCaptureDevice.RequestAccessForMediaType(AVAuthorizationMediaType.Audio, grantedAudio => {
                tcs.TrySetResult(grantedAudio);
            });
        });

        return tcs.Task;
    }
}
