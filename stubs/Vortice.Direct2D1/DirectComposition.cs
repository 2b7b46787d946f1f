// Stand-in for Vortice's DirectComposition bindings (no registry serves them): only the members the program
// calls, showing nothing. The visual tree is built and committed without reaching a window.
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DirectComposition;

public static class DComp
{
    public static T DCompositionCreateDevice<T>(IDXGIDevice dxgiDevice) where T : IDCompositionDevice => (T)new IDCompositionDevice();
}

public class IDCompositionDevice : IDisposable
{
    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target)
    {
        target = new();
        return Result.Ok;
    }

    public IDCompositionVisual CreateVisual() => new();

    public IDCompositionEffectGroup CreateEffectGroup() => new();

    public Result Commit() => Result.Ok;

    public void Dispose() { }
}

public class IDCompositionTarget : IDisposable
{
    public Result SetRoot(IDCompositionVisual visual) => Result.Ok;

    public void Dispose() { }
}

public class IDCompositionVisual : IDisposable
{
    public Result SetEffect(IDCompositionEffect effect) => Result.Ok;

    public Result SetContent(IUnknown? content) => Result.Ok;

    public void Dispose() { }
}

public class IDCompositionEffect : IDisposable
{
    public void Dispose() { }
}

public class IDCompositionEffectGroup : IDCompositionEffect
{
    public Result SetOpacity(float opacity) => Result.Ok;
}
