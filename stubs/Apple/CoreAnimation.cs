// Stands in for CoreAnimation from the macOS bindings: the layer a view is backed by. Nothing is
// composited here, so a layer only carries what is set on it.
namespace CoreAnimation;

public class CALayer;
