using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using AppKit;
using AVFoundation;
using CoreGraphics;
using Foundation;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// An Avalonia native-control host holding one screen's video layer. The player
/// is shared; each screen gets its own layer onto it.
/// </summary>
public sealed class MacVideoView : NativeControlHost
{
    private AVPlayerLayer _layer;

    public MacVideoView(AVPlayerLayer layer)
    {
        _layer = layer;
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // The shared layer becomes this view's backing layer.
        var host = new PassesMouseThrough
        {
            WantsLayer = true,
            Layer = _layer,
        };
        return new PlatformHandle(host.Handle, "NSView");
    }

    /// <summary>
    /// Nothing is released here: the layer stays in MacVideoPicture's list and keeps its player.
    /// </summary>
    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
    }

    /// <summary>
    /// A view that lets every click through to whatever lies beneath it, so the
    /// picture never swallows one.
    /// </summary>
    [Foundation.Register("DallaTiaPassesMouseThrough")]
    internal sealed class PassesMouseThrough : NSView
    {
        /// <summary>
        /// Returning no view makes the click fall through to whatever lies under the picture.
        /// </summary>
        public override NSView? HitTest(CGPoint point) => null!;
    }
}
