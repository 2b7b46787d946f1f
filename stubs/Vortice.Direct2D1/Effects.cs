// Stand-in for Vortice's Direct2D1 effects namespace (no registry serves it): the program only imports it, so it
// holds one empty type and draws nothing.
namespace Vortice.Direct2D1.Effects;

public static class EffectsNamespace;
