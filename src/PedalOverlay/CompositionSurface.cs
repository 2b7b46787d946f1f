/*
 * Shows Direct2D drawing in one window through a DirectComposition swap chain whose opacity is set
 * at the composition level. The constructor builds the swap chain and visual tree, and SetOpacity
 * and Resize adjust them later. Each frame is a BeginFrame call followed by EndFrame. BeginFrame
 * lazily wraps back buffer 0 as the shared context's target. EndFrame returns false on target loss
 * or device loss so the caller can rebuild.
 */
using Vortice.Direct2D1;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PedalOverlay;

/// <summary>A flip-model composition swapchain bound to one window.</summary>
internal sealed class CompositionSurface : System.IDisposable
{
    public int Width { get; private set; }

    public int Height { get; private set; }

    public CompositionSurface(GraphicsHost gpu, nint hwnd, int width, int height, float opacity)
    {
        host = gpu;
        window = hwnd;
        Width = width;
        Height = height;
        this.opacity = opacity;
        CreateComposition();
    }

    /// <summary>(Re)create the surface and bind the visual tree to the composition window.</summary>
    public void CreateComposition()
    {
        // Premultiplied alpha lets pixels cleared to transparent show what lies beneath the
        // window. Swap chains made for composition take Stretch scaling.
        var description = new SwapChainDescription1
        {
            Width = (uint)Width, Height = (uint)Height, Format = GraphicsHost.pixelFormat.Format, SampleDescription = new SampleDescription(1, 0), BufferUsage = Vortice.DXGI.Usage.RenderTargetOutput, BufferCount = 2,
            Scaling = Vortice.DXGI.Scaling.Stretch, SwapEffect = Vortice.DXGI.SwapEffect.FlipSequential, AlphaMode = Vortice.DXGI.AlphaMode.Premultiplied
        };

        swapChain = host.Dxgi.CreateSwapChainForComposition(host.D3D, description);
        // The true argument makes the visual tree sit topmost over the window's own content.
        host.Comp.CreateTargetForHwnd(window, true, out target).CheckError();

        visual = host.Comp.CreateVisual();
        effectGroup = host.Comp.CreateEffectGroup();
        // Opacity is set on the effect group, so the drawing code never has to scale its alpha.
        effectGroup.SetOpacity(opacity).CheckError();
        visual.SetEffect(effectGroup).CheckError();
        visual.SetContent(swapChain).CheckError();
        target.SetRoot(visual).CheckError();
        // Without this commit, none of the visual tree changes reach the screen.
        host.Comp.Commit().CheckError();
    }

    /// <summary>Drop GPU-tied objects before the device goes.</summary>
    public void Release()
    {
        surfaceBitmap?.Dispose();
        effectGroup?.Dispose();
        visual?.Dispose();
        target?.Dispose();
        swapChain?.Dispose();
        surfaceBitmap = null;
        effectGroup = null;
        visual = null;
        target = null;
        swapChain = null;
    }

    public void Resize(int width, int height)
    {
        // An unchanged size returns early and keeps the cached back-buffer bitmap.
        if (width == Width && height == Height)
            return;

        Width = width;
        Height = height;
        // The bitmap references a back buffer, and ResizeBuffers fails while such references are
        // outstanding. Format.Unknown keeps the current format, and BeginFrame rewraps the buffer.
        surfaceBitmap?.Dispose();
        surfaceBitmap = null;
        swapChain.ResizeBuffers(2, (uint)width, (uint)height, Vortice.DXGI.Format.Unknown, Vortice.DXGI.SwapChainFlags.None).CheckError();
    }

    /// <summary>Re-tunes the composition-level opacity.</summary>
    public void SetOpacity(float opacity)
    {
        this.opacity = opacity;
        // Opacity changes are only visible after a commit.
        effectGroup.SetOpacity(opacity).CheckError();
        host.Comp.Commit().CheckError();
    }

    /// <summary>
    ///     Binds the back buffer, opens a BeginDraw and clears it; the caller draws and
    ///     finishes with <see cref="EndFrame"/>.
    /// </summary>
    public ID2D1DeviceContext BeginFrame()
    {
        var context = host.Dc;

        // The bitmap is null on the first frame and after Resize or Release. CannotDraw applies
        // because it is only ever a target.
        if (surfaceBitmap == null)
            using (var surface = swapChain.GetBuffer<Vortice.DXGI.IDXGISurface>(0))
                surfaceBitmap = context.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(GraphicsHost.pixelFormat, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));

        context.Target = surfaceBitmap;
        context.BeginDraw();
        context.Transform = System.Numerics.Matrix3x2.Identity;
        // Every frame starts fully transparent.
        context.Clear(new Color4(0, 0, 0, 0));

        return context;
    }

    /// <returns><c>false</c> when the surface was lost and the caller should <see cref="CreateComposition()"/> recreate it.</returns>
    public bool EndFrame(bool present)
    {
        var context = host.Dc;
        var result = context.EndDraw();
        // The target is detached before the result is checked, so the context never keeps holding
        // the buffer.
        context.Target = null;

        // RecreateTarget comes back as false rather than throwing.
        if (result == Vortice.Direct2D1.ResultCode.RecreateTarget)
            return false;

        result.CheckError();

        // Passing false lets the caller draw a frame without presenting it.
        if (!present)
            return true;

        var presented = swapChain.Present(0, 0); // sync interval 0: never wait for vblank

        // Device removal or reset also yields false, while any other failure throws.
        if (presented == Vortice.DXGI.ResultCode.DeviceRemoved || presented == Vortice.DXGI.ResultCode.DeviceReset)
            return false;

        presented.CheckError();

        return true;
    }

    public void Dispose() => Release();

    private readonly GraphicsHost host;

    private readonly nint window;

    private IDXGISwapChain1 ? swapChain;

    private IDCompositionTarget ? target;

    private IDCompositionVisual ? visual;

    private IDCompositionEffectGroup ? effectGroup;

    private ID2D1Bitmap1? surfaceBitmap;

    private float opacity;
}
