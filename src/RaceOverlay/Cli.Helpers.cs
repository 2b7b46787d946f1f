using System.Numerics;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Rendering;

namespace RaceOverlay;

public static partial class Cli
{
    private static readonly string ListSeparator = Loc.Strings.CliOff;
    private static readonly string SecondaryLabel = Loc.Strings.CliAuto;
    private static readonly Settings DefaultSettings = new() { Widgets = new WidgetList
    {
        Pedals = new WidgetSettings(),
        Abs = new WidgetSettings(),
        Inputs = new WidgetSettings(),
        ReferenceGraph = new WidgetSettings(),
        Dash = new WidgetSettings(),
    } };

    /// Showing only the first and last character is enough to match a secret
    /// without exposing it; short ones are masked whole.
    internal static string MaskSecret(string key)
    {
        // Example: "abcdef" becomes "a****f". A key of two characters or fewer is replaced by the
        // masked text, since showing two ends would show it all.
        return key.Length > 2
            ? $"{key[0]}{new string('*', key.Length - 2)}{key[^1]}"
            : Loc.Strings.CliMasked;
    }

    // Rounds a size to whole pixels.
    internal static (int, int) RoundToPixels(System.Numerics.Vector2 size) =>
        ((int)MathF.Round(size.X), (int)MathF.Round(size.Y));

    // The value that sits at the given fraction of the array.
    private static double SampleFraction(double fraction, double[] values) =>
        values[Math.Max(0, (int)Math.Ceiling(fraction * values.Length) - 1)];

    /// <summary>
    /// Builds a fixture widget with only these options set, no session shown and no language. The
    /// cast throws if the widget's display is not a GraphSnapshot.
    /// </summary>
    internal static PedalOverlay.GraphSnapshot CreateInputsPanel(InputsPanelOptions options)
    {
        return (PedalOverlay.GraphSnapshot)WidgetHost.ForFixture(
            WidgetKind.InputsPanel,
            new Settings { InputsPanel = options },
            showSession: false, lang: null).Display;
    }

    /// <summary>
    /// Same fixture path as the inputs panel, but only the spectator layout is set. The display
    /// must be a StandingsOptions2 or the cast throws.
    /// </summary>
    internal static StandingsOptions2 CreateSpectatorStandings(string layout)
    {
        return (StandingsOptions2)WidgetHost.ForFixture(
            WidgetKind.SpectatorStandings,
            new Settings { Standings = new StandingsOptions { SpectatorLayout = layout } },
            showSession: false, lang: null).Display;
    }

    // A chat sink that counts chat lines and removals, keeping the first line
    // and the last reported problem.
    private sealed class ChatCapture : RaceOverlay.Streaming.IStreamSink
    {
        /// <summary>
        /// The counters are raised with Interlocked so that sink calls from several threads lose no
        /// counts.
        /// </summary>
        public int ChatCount, RemoveCount;
        public RaceOverlay.Streaming.ChatLine? FirstChatLine;
        public string? LastProblem;
        public void Chat(RaceOverlay.Streaming.ChatLine line)
        {
            Interlocked.Increment(ref ChatCount);
            // Only the earliest line is stored; later lines leave it as it is.
            FirstChatLine ??= line;
        }
        public void Remove(RaceOverlay.Streaming.Platform platform, string messageId, string authorId) => Interlocked.Increment(ref RemoveCount);
        /// <summary>
        /// Each report overwrites the last one, so this holds the latest report's problem, null
        /// included.
        /// </summary>
        public void Stats(RaceOverlay.Streaming.StreamStats stats) => LastProblem = stats.Problem;
    }
}
