// Stands in for CoreGraphics from the macOS bindings: the point a view's hit test is given.
namespace CoreGraphics;

public record struct CGPoint(double X, double Y);
