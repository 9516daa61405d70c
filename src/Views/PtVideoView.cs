using Avalonia.Platform;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

namespace ObdaRix.Views;

/// <summary>
/// Re-attaches the MediaPlayer once the native handle exists so libVLC
/// draws into this view rather than into a window of its own.
/// </summary>
public class PtVideoView : VideoView
{
    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        var mp = MediaPlayer;
        if (mp is not null)
        {
            // Clearing and reassigning the same player makes the view attach it to the handle just
            // created.
            MediaPlayer = null;
            MediaPlayer = mp;
        }
        return handle;
    }
}
