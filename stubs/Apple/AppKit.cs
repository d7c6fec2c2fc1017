// Stands in for AppKit from the macOS bindings: the application switch and the view that hosts a
// video layer. There is no AppKit here; Avalonia's X11 backend draws the windows.
using CoreAnimation;
using CoreGraphics;

namespace AppKit;

public class NSApplication
{
    // Nothing here checks threads; the switch is kept so the program's start reads as on a Mac.
    public static bool CheckForIllegalCrossThreadCalls = true;
}

public class NSView
{
    public virtual bool WantsLayer { get; set; }

    public virtual CALayer? Layer { get; set; }

    // Zero: no native view is made, and zero is never a real window, so a host given it owns
    // nothing.
    public IntPtr Handle => IntPtr.Zero;

    // With no frames kept, a point is taken to fall on the view itself, as a hit inside it would.
    public virtual NSView? HitTest(CGPoint point) => this;
}
