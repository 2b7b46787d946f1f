#nullable enable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Canvas = System.Windows.Controls.Canvas;

namespace RaceOverlay.App;

/// <summary>The splash box: the brand lockup's art, and the motion that leaves it on screen.</summary>
/// <remarks>
/// The splash's tweens, held as keyframes and driven off one clock. The head and the wings land and tear
/// into strips. The whole lockup then jitters while two coloured ghosts slip across it in bands. Last, a
/// highlight sweeps across on a slow timer. All but the sweep plays once; the sweep repeats.
/// </remarks>
internal sealed class SplashArt : Border
{
	public const double Side = 320;

	/// <summary>
	/// This is the 320 box less its 1px border on each side.
	/// </summary>
	private const double Inner = 318;

	private const double Speed = 0.7;
	/// <summary>
	/// Equals ColourAt + ColourFor (0.945 + 0.315). ColourAt is itself Glitch + RightDelay (0.91 +
	/// 0.035), so the jitter starts as the right wing lands.
	/// </summary>
	public const double GlitchEnd = 1.26;

	internal const double Glitch = 0.9099999999999999;

	/// <summary>The right wing lands this long after the left one.</summary>
	internal const double RightDelay = 0.034999999999999996;

	// When the lockup's jitter and the ghosts start, and how long their keyframes span.
	internal const double ColourAt = 0.945;
	internal const double ColourFor = 0.315;
	private const double Hold = 0.35;

	/// <summary>The sweep is 0.9s long; the gap before the next one is what keeps it from being constant.</summary>
	private const double Sweep = 0.9;

	private const double Pause = 0.5;
	private const double FadeIn = 0.2;
	private const double MarkScale = 1.55;
	private const double WordScale = 0.62;
	private const double Gap = 22;
	private const int Strips = 24;
	private const double SitePx = 640;
	internal static readonly Key[] WingKeys = [
		new(0, Move(1.1, 1.5, 0.03), 0),
		new(0.06, Move(0.86, 1.5, 0.04), 1),
		new(0.12, Move(0.91, 1.5, 0.02), .4),
		new(0.18, Move(0.68, 1.4, 0.09, 24), 1),
		new(0.24, Move(0.72, 1.35, .05)),
		new(0.3, Move(0.5, 1.3, .18)),
		new(0.36, Move(0.54, 1.25, .12, -20), .3),
		new(0.42, Move(0.34, 1.2, .32), 1),
		new(0.48, Move(0.37, 1.15, .24)),
		new(0.54, Move(0.2, 1.1, 0.5, 14)),
		new(0.6, Move(0.23, 1.08, 0.4), .5),
		new(0.66, Move(0.1, 1.05, 0.68), 1),
		new(0.72, Move(0.12, 1.03, 0.58)),
		new(0.78, Move(0.04, 1, 0.86, -9)),
		new(0.84, Move(0.05, 1, 0.76), .6),
		new(0.9, Move(-0.012, 1, 1.08), 1),
		new(0.95, Move(0.006, 1, 0.96)),
		new(1.0, Move(0, 1, 1, 0))
	];
	internal static readonly Key[] HeadKeys = [
		new(0, null, 0),
		new(0.36, Move(0, 1.35, 0.04), 1),
		new(0.42, Move(0.05, 1.3, .1)),
		new(0.48, Move(0, 1.25, .06), .4),
		new(0.54, Move(-0.04, 1.2, .24, -18), 1),
		new(0.6, Move(0, 1.15, .16)),
		new(0.66, Move(0.03, 1.1, 0.5, 14)),
		new(0.72, Move(0, 1.05, 0.4), .5),
		new(0.78, Move(0, 1, 0.76), 1),
		new(0.84, Move(-0.02, 1, 0.66)),
		new(0.9, Move(0, 1, 1.1)),
		new(0.95, Move(0, 1, 0.95)),
		new(1.0, Move(0, 1, 1, 0))
	];
	internal static readonly Key[] JitKeys = [
		new(0, Move()),
		new(0.08, Move(-0.015, 1, 1, -6)),
		new(0.18, Move(0.02, 1, 1)),
		new(0.3, Move(-0.006, 1, 1), .55),
		new(0.42, Move(0, 1, 1), 1),
		new(0.56, Move(0.01, 1, 1, 4)),
		new(0.66, Move(0, 1, 1)),
		new(1.0, Move())
	];
	internal static readonly Key[] GhostAKeys = [
		new(0, null, 0),
		new(0.08, Move(-0.05, 1, 1), 1, (0.12, 0.7)),
		new(0.2, Move(0.03, 1, 1), null, (0.55, 0.22)),
		new(0.32, Move(-0.02, 1, 1), null, (0.3, 0.52)),
		new(0.44, Move(0.06, 1, 1), null, (0.76, 0.06)),
		new(0.56, Move(-0.03, 1, 1), null, (0.04, 0.86)),
		new(0.66, null, 0),
		new(1.0, null, 0)
	], GhostBKeys = [
		new(0, null, 0),
		new(0.08, Move(0.04, 1, 1), 1, (0.4, 0.44)),
		new(0.2, Move(-0.04, 1, 1), null, (0.18, 0.66)),
		new(0.32, Move(0.025, 1, 1), null, (0.62, 0.12)),
		new(0.44, Move(-0.06, 1, 1), null, (0.08, 0.78)),
		new(0.56, Move(0.03, 1, 1), null, (0.48, 0.38)),
		new(0.66, null, 0),
		new(1, null, 0)];

	/// <summary>How far the glitch breaks each strip at each of its ten steps, in site px.</summary>
	private static readonly double[] TearScale = [40, 90, 20, 120, 50, 80, 25, 60, 15, 0];

	/// <summary>Seeds the hash that picks each strip's shift at each step.</summary>
	private static readonly int[] TearSeed = [2, 9, 17, 5, 23, 11, 31, 7, 14, 3];

	private static readonly double[] TearShift = [-Pause, 0, 0, Pause, 0, -0.35, 0, Hold, 0];

	private readonly bool animated;
	private readonly Rect box;
	private readonly Point markAt;
	private readonly double contentTop, contentHeight;
	private readonly Canvas canvas;
	private readonly Canvas set; // the mark and the word, jittered and faded together
	private readonly Canvas ghostA, ghostB, shine;
	private readonly UIElement word; // shown from ColourAt on
	private readonly Piece head, left, right;
	private readonly TranslateTransform gloss = new();

	/// <summary>
	/// Animated, the first sweep starts at 1.26 + 0.35 = 1.61s; still, at 0.2 + 0.35 = 0.55s.
	/// </summary>
	internal static double SequenceEnd(bool animated) => (animated ? GlitchEnd : FadeIn) + Hold;

	private static PieceTransform Move(double x = 0, double sx = 1, double sy = 1, double skew = 0) => new(x, sx, sy, skew);

	/// <summary>The value the keys hold at progress p: the last one given at or before it, or the end key's past 1.</summary>
	internal static V Step<V>(Key[] keys, double p, Func<Key, V?> pick, V underlying) where V : struct
	{
		// Past the end, the last key is used only if it sits at exactly 1 and gives this value.
		// Otherwise the underlying value wins, so a ghost's offset and band go back to none.
		if (p >= 1)
			return keys[^1].At == 1 && pick(keys[^1]) is { } last ? last : underlying;
		var value = underlying;
		// Progress below 0 counts as 0, so a piece's first key already holds before it starts. The
		// right wing stays at opacity 0 through its 0.035s delay.
		foreach (var key in keys)
			if (key.At <= Math.Max(p, 0) && pick(key) is { } picked)
				value = picked;
		return value;
	}

	/// <summary>How far one strip of one piece is torn sideways at time t; nothing outside the glitch.</summary>
	internal static double Tear(double t, int part, int strip, double height)
	{
		if (t < 0 || t >= Glitch)
			return 0;
		// There are ten equal steps across Glitch, each 0.91 / 10 = 0.091s, so t = 0.3 falls in
		// step 3. Min keeps a value at the edge inside the table.
		int step = Math.Min((int)(t / (Glitch / TearScale.Length)), TearScale.Length - 1);
		// The hash depends only on step, strip and piece, so a strip keeps one shift for a whole
		// step and every frame in that step draws the same tear.
		uint hash = (uint)(TearSeed[step] * 73856093 ^ (strip + 1) * 19349663 ^ (part + 1) * 83492791);
		// One of nine factors, five of them zero, times the step's scale, taken from 640 site px
		// to this height. Factor 0.5 at step 3 (scale 120) with height 64 gives 0.5 × 120 × 64 /
		// 640 = 6. The last step's scale is 0, so the strips line up again before the whole art
		// returns.
		return TearShift[(int)(hash % (uint)TearShift.Length)] * TearScale[step] * height / SitePx;
	}

	/// <summary>A piece's offset, scale and skew for one keyframe.</summary>
	internal readonly record struct PieceTransform(double X, double ScaleX, double ScaleY, double Skew)
	{
		public static readonly PieceTransform None = new(0, 1, 1, 0);
	}

	internal sealed record Logo(Geometry Head, Geometry Left, Geometry Right, Geometry Obnerel, Geometry Overlays)
	{
		public static Logo Load()
		{
			// This depends on the order of the lockup's paths: head, both wings in one geometry,
			// then the two word shapes. The wing geometry's first figure becomes the left wing and
			// its second the right.
			var all = ((Canvas)((Viewbox)((ControlTemplate)new Brand()["Brand.Lockup"]).LoadContent()).Child)
				.Children.OfType<Path>().Select(p => p.Data).ToArray();
			static Geometry Frozen(Geometry g) => (Geometry)g.GetAsFrozen();
			var wings = PathGeometry.CreateFromGeometry(all[1]).Figures;
			return new(Frozen(all[0]), Frozen(new PathGeometry([wings[0].Clone()])),
				Frozen(new PathGeometry([wings[1].Clone()])), Frozen(all[2]), Frozen(all[3]));
		}
	}

	/// <summary>One keyframe: from At on, each value it gives holds until a later key gives another.</summary>
	internal readonly record struct Key(double At, PieceTransform? Transform = null, double? Opacity = null, (double Start, double For)? Clip = null);

	internal static Brush FrozenBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

	public SplashArt(Logo logo, bool animated)
	{
		static Brush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

		Width = Height = Side;
		CornerRadius = new(14);
		Background = Solid(Palette.Get("Panel"));
		BorderBrush = Solid(Palette.Get("Border"));
		BorderThickness = new(1);
		UseLayoutRounding = true;
		this.animated = animated;
		Brush near = Solid(Palette.Get("TextPrimary")), colour = Solid(Palette.Get("Accent"));
		box = Rect.Union(logo.Head.Bounds, Rect.Union(logo.Left.Bounds, logo.Right.Bounds));
		var word = Rect.Union(logo.Obnerel.Bounds, logo.Overlays.Bounds);

		double markW = box.Width * MarkScale, markH = box.Height * MarkScale,
			wordW = word.Width * WordScale, wordH = word.Height * WordScale;
		// This centres mark, gap and word vertically in the inner square as one block.
		contentTop = (Inner - markH - Gap - wordH) / 2;
		contentHeight = markH + Gap + wordH;
		markAt = new((Inner - markW) / 2, contentTop);
		var markPlace = Place(box, MarkScale, markAt);
		var wordPlace = Place(word, WordScale, new((Inner - wordW) / 2, contentTop + markH + Gap));

		head = new(logo.Head, near, box);
		left = new(logo.Left, colour, box);
		right = new(logo.Right, colour, box);
		var set = new Canvas { RenderTransform = markPlace };
		set.Children.Add(head.Host);
		set.Children.Add(left.Host);
		set.Children.Add(right.Host);
		this.set = new() { RenderTransform = new MatrixTransform() };
		this.set.Children.Add(set);
		this.word = Shapes(wordPlace, (logo.Obnerel, near), (logo.Overlays, colour));
		this.set.Children.Add(this.word);
		canvas = new() { Width = Inner, Height = Inner, ClipToBounds = true };
		// Radius 13 is the border's 14 less its 1px thickness, keeping the art inside the rounded
		// inner edge.
		canvas.Clip = new RectangleGeometry(new(0, 0, Inner, Inner), 13, 13);
		canvas.Children.Add(this.set);
		// Each ghost set sits on the art, clipped to the band it slips in.
		ghostA = Silhouette(Solid(Palette.Get("Mark")));
		ghostB = Silhouette(Solid(Color.FromRgb(0x9A, 0xE6, 0xAE)));
		foreach (var ghost in new[] { ghostA, ghostB })
		{
			ghost.Clip = new RectangleGeometry();
			ghost.RenderTransform = new TranslateTransform();
			canvas.Children.Add(ghost);
		}
		// The white goes on last, under a mask of the gloss.
		shine = Silhouette(Solid(Colors.White));
		shine.Width = shine.Height = Inner;
		var mask = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, .45), RelativeTransform = gloss };
		foreach (var (at, a) in new[] { // a narrow diagonal band, at most 140 of 255 opaque
			(0.0, 0), (0.42, 0), (0.5, 140), (0.58, 0), (1, 0) })
			mask.GradientStops.Add(new(Color.FromArgb((byte)a, 255, 255, 255), at));
		shine.OpacityMask = mask;
		canvas.Children.Add(shine);
		Child = canvas;
		// This sets the first frame before anything shows. Animated, the head and wings start at
		// opacity 0 and the word is hidden.
		Apply(0, double.PositiveInfinity);

		/// <summary>The whole lockup in one fill, for the ghosts and the shine.</summary>
		Canvas Silhouette(Brush fill)
		{
			var c = new Canvas();
			c.Children.Add(Shapes(markPlace, (logo.Head, fill), (logo.Left, fill), (logo.Right, fill)));
			c.Children.Add(Shapes(wordPlace, (logo.Obnerel, fill), (logo.Overlays, fill)));
			return c;
		}
	}

	/// <summary>
	/// The shapes' top-left bound moves to zero, is scaled, then lands exactly on the given point.
	/// </summary>
	private static MatrixTransform Place(Rect shapes, double scale, Point at)
	{
		var m = Matrix.Identity;
		m.Translate(-shapes.X, -shapes.Y);
		m.Scale(scale, scale);
		m.Translate(at.X, at.Y);
		var t = new MatrixTransform(m);
		t.Freeze();
		return t;
	}

	private static Canvas Shapes(Transform place, params (Geometry Shape, Brush Fill)[] shapes)
	{
		var c = new Canvas { RenderTransform = place };
		foreach (var (shape, fill) in shapes)
			c.Children.Add(new Path { Data = shape, Fill = fill });
		return c;
	}

	private static Matrix Css(PieceTransform t, double x, double ox, double oy)
	{
		// translate(x, 0) scale(sx, sy) skewX(skew), about the point given.
		var m = Matrix.Identity;
		m.Translate(-ox, -oy);
		// This matrix shears x by y × tan(skew), which is skewX; 24° gives about 0.445. A point is
		// moved to the origin, skewed, scaled, then moved back and shifted by x.
		m.Append(new(1, 0, Math.Tan(t.Skew * Math.PI / 180), 1, 0, 0));
		m.Scale(t.ScaleX, t.ScaleY);
		m.Translate(x + ox, oy);
		return m;
	}

	/// <summary>Drive the whole animation to a point on the clock; no sweep starts at or after shineStop.</summary>
	public void Apply(double t, double shineStop)
	{
		// Only the still art fades in, over FadeIn; animated pieces carry their own opacity.
		canvas.Opacity = animated ? 1 : Math.Clamp(t / FadeIn, 0, 1);
		double time = animated ? t : double.PositiveInfinity; // the still art is the animation finished
		const double wingUnit = 102.58064516129032;
		Tween(head, HeadKeys, time / Glitch, box.Width, new(0.5, 0.14));
		// The wings share keys; the opposite unit signs bring them in from opposite sides.
		Tween(left, WingKeys, time / Glitch, -wingUnit, new(0.25, 0.6), 1);
		Tween(right, WingKeys, (time - RightDelay) / Glitch, wingUnit, new(0.75, 0.55), 2);
		// From ColourAt on the lockup jitters and the ghosts slip across it.
		double cycle = (time - ColourAt) / ColourFor, markW = box.Width * MarkScale;
		// Jitter X is in mark widths, and it turns about the mark's centre in canvas coordinates,
		// where the mark is already placed.
		var set = Step(JitKeys, cycle, k => k.Transform, PieceTransform.None);
		((MatrixTransform)this.set.RenderTransform).Matrix = Css(set, set.X * markW,
			markAt.X + markW / 2, markAt.Y + box.Height * MarkScale / 2);
		this.set.Opacity = Step(JitKeys, cycle, k => k.Opacity, 1);
		word.Visibility = time < ColourAt ? Visibility.Hidden : Visibility.Visible;
		Ghost(ghostA, GhostAKeys);
		Ghost(ghostB, GhostBKeys);

		// Each 1.4s period is a 0.9s sweep then a 0.5s gap (Sweep + Pause).
		double begin = SequenceEnd(animated), period = 1.4;
		double since = time - begin, sweepStart = begin + Math.Floor(since / period) * period;
		double shown = since - Math.Floor(since / period) * period;
		// A sweep that began before shineStop runs to its end; later ones never show.
		bool visible = animated && since >= 0 && sweepStart < shineStop && shown < Sweep;
		shine.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
		// A cosine ease moves the mask from -0.45 to 0.65; halfway through, at 0.45s, it is at
		// 0.1.
		if (visible)
			gloss.X = -0.45 + 1.1 * (1 - Math.Cos(Math.PI * shown / Sweep)) / 2;

		void Tween(Piece piece, Key[] keys, double p, double unit, Point origin, int index = 0)
		{
			var move = Step(keys, p, k => k.Transform, PieceTransform.None);
			piece.Show(Css(move, move.X * unit, box.X + origin.X * box.Width, box.Y + origin.Y * box.Height),
				Step(keys, p, k => k.Opacity, 1), time, index, box.Height);
		}

		void Ghost(Canvas ghost, Key[] keys)
		{
			ghost.Opacity = Step(keys, cycle, k => k.Opacity, 0);
			// The clip's two values cut from the top and from the bottom of the content block.
			// (0.12, 0.7) leaves the band from 12% to 30% of it, and the underlying (0, 0) leaves
			// all of it.
			var (start, span) = Step(keys, cycle, k => k.Clip, (0, 0));
			((RectangleGeometry)ghost.Clip).Rect = new(0, contentTop + start * contentHeight,
				Inner, Math.Max(0, (1 - start - span) * contentHeight));
			((TranslateTransform)ghost.RenderTransform).X = Step(keys, cycle, k => k.Transform, PieceTransform.None).X * markW;
		}
	}

	/// <summary>One piece of the mark: the art whole, and the strips the glitch tears it into.</summary>
	private sealed class Piece
	{
		public readonly Canvas Host;
		private readonly Path whole; // shown once the glitch is over
		private readonly Path[] strips = new Path[24];

		public Piece(Geometry shape, Brush fill, Rect box)
		{
			Host = new Canvas { RenderTransform = new MatrixTransform() };
			whole = new() { Data = shape, Fill = fill };
			Host.Children.Add(whole);
			// The 24 bands divide the whole mark's box height, so the head and wings tear on one
			// shared grid. Each band spans three box widths, starting one width left of the box,
			// so it takes the shape's full width.
			double side = box.Height / 24;
			for (int i = 0; i < 24; i++)
			{
				strips[i] = new()
				{
					Data = shape, Fill = fill, RenderTransform = new TranslateTransform(),
					Clip = new RectangleGeometry(new(box.X - box.Width, box.Y + i * side, 3 * box.Width, side))
				};
				Host.Children.Add(strips[i]);
			}
		}

		public void Show(Matrix m, double opacity, double t, int part, double height)
		{
			((MatrixTransform)Host.RenderTransform).Matrix = m;
			Host.Opacity = opacity;
			// Until the glitch ends the art is drawn as strips, each torn sideways; after it, whole.
			bool still = t < SplashArt.Glitch;
			whole.Visibility = still ? Visibility.Hidden : Visibility.Visible;
			for (int i = 0; i < 24; i++)
			{
				strips[i].Visibility = still ? Visibility.Visible : Visibility.Hidden;
				((TranslateTransform)strips[i].RenderTransform).X = SplashArt.Tear(t, part, i, height);
			}
		}
	}
}
