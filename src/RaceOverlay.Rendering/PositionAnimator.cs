/*
 * Keys rows by class name and car number, and works out each row's vertical offset in the stacked
 * class table. Each class contributes a 29.6 header and each row contributes 28. When the class
 * array changes, rows whose offset moved get an animation that starts at their old drawn position
 * and eases back to zero shift. Rows that appear after the first layout fade in. Update must run
 * each frame before GetOffset; it returns whether anything is still moving.
 */
using System.Text;
using LapTiming;

// Per-row positional slide for the stacked class table when a row's vertical slot changes.
namespace RaceOverlay.Rendering;

internal sealed class PositionAnimator
{
	/// <summary>
	/// Snapshot for one animation: the starting shift relative to the new slot, the start time, and
	/// the starting opacity.
	/// </summary>
	private readonly struct AnimationState : IEquatable<AnimationState>
	{
		private readonly float _from;

		private readonly double _start;

		private readonly float _alpha0;

		public float From
		{
			get
			{
				return _from;
			}
			init
			{
				_from = value;
			}
		}

		public double Start
		{
			get
			{
				return _start;
			}
			init
			{
				_start = value;
			}
		}

		public float Alpha0
		{
			get
			{
				return _alpha0;
			}
			init
			{
				_alpha0 = value;
			}
		}

		public AnimationState(float from, double start, float alpha0)
		{
			_from = from;
			_start = start;
			_alpha0 = alpha0;
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Localization.Labels.Zk());
			stringBuilder.Append(Localization.Labels.Dz());
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append(Localization.Labels.ZL());
			builder.Append(From.ToString());
			builder.Append(Localization.Labels.Zl());
			builder.Append(Start.ToString());
			builder.Append(Localization.Labels.ZM());
			builder.Append(Alpha0.ToString());
			return true;
		}

		public static bool operator !=(AnimationState left, AnimationState right)
		{
			return !(left == right);
		}

		public static bool operator ==(AnimationState left, AnimationState right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			return (EqualityComparer<float>.Default.GetHashCode(_from) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_start)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_alpha0);
		}

		public override bool Equals(object? obj)
		{
			if (obj is AnimationState other)
			{
				return Equals(other);
			}
			return false;
		}

		public bool Equals(AnimationState other)
		{
			if (EqualityComparer<float>.Default.Equals(_from, other._from) && EqualityComparer<double>.Default.Equals(_start, other._start))
			{
				return EqualityComparer<float>.Default.Equals(_alpha0, other._alpha0);
			}
			return false;
		}

		public void Deconstruct(out float from, out double start, out float alpha0)
		{
			from = From;
			start = Start;
			alpha0 = Alpha0;
		}
	}

	/// <summary>
	/// Length of each animation, in the same time units as the now values passed in.
	/// </summary>
	public const double AnimationDuration = 280.0;

	/// <summary>
	/// Change detection compares the array reference only, so rows changed inside the same array do
	/// not trigger a relayout.
	/// </summary>
	private TeamClass[] _lastClasses;

	/// <summary>
	/// False until the first layout, so rows present at start-up do not fade in.
	/// </summary>
	private bool _hasLayout;

	private readonly Dictionary<(string Class, string Number), AnimationState> _animations = new Dictionary<(string, string), AnimationState>();

	/// <summary>
	/// Current slot per row. _nextSlots is a scratch map swapped with it on each relayout to reuse
	/// both dictionaries.
	/// </summary>
	private Dictionary<(string Class, string Number), float> _slots = new Dictionary<(string, string), float>();

	private Dictionary<(string Class, string Number), float> _nextSlots = new Dictionary<(string, string), float>();

	public bool Update(in TeamCatalog catalog, double now)
	{
		if (catalog.Classes != _lastClasses)
		{
			Relayout(in catalog, now);
			_lastClasses = catalog.Classes;
		}
		foreach (KeyValuePair<(string, string), AnimationState> item in _animations)
		{
			(string, string) key = item.Key;
			AnimationState state = item.Value;
			// Finished animations are dropped, and so are those for rows no longer in the layout.
			if (now - state.Start >= AnimationDuration || !_slots.ContainsKey(key))
			{
				_animations.Remove(key);
			}
		}
		return _animations.Count > 0;
	}

	/// <summary>
	/// The next Update relays out from scratch and counts as a first layout, so no row fades in.
	/// </summary>
	public void Reset()
	{
		_animations.Clear();
		_slots.Clear();
		_lastClasses = null;
		_hasLayout = false;
	}

	private void Relayout(in TeamCatalog catalog, double now)
	{
		_nextSlots.Clear();
		float offset = 0f;
		TeamClass[] classes = catalog.Classes ?? Array.Empty<TeamClass>();
		foreach (TeamClass teamClass in classes)
		{
			// The header height is added before the class's rows.
			offset += 29.6f;
			global::LapTiming.StandingsRow[] rows = teamClass.Rows ?? Array.Empty<global::LapTiming.StandingsRow>();
			foreach (global::LapTiming.StandingsRow row in rows)
			{
				// A duplicate class name and number overwrites the earlier entry, while the offset
				// still advances for both rows.
				_nextSlots[(teamClass.Name, row.Number)] = offset;
				offset += 28f;
			}
		}
		foreach (var (key, slot) in _nextSlots)
		{
			if (_slots.TryGetValue(key, out float previous))
			{
				if (previous != slot)
				{
					// The current shift is read before the entry is replaced, so a row moved again
					// mid-slide continues from where it is drawn. For example, a move from 57.6 to
					// 29.6 with no prior shift starts at +28.
					var (shift, alpha) = GetOffset(key.Class, key.Number, now);
					_animations[key] = new AnimationState(previous + shift - slot, now, alpha);
				}
			}
			else if (_hasLayout)
			{
				// A new row appears in place at opacity 0 and fades to full.
				_animations[key] = new AnimationState(0f, now, 0f);
			}
		}
		Dictionary<(string Class, string Number), float> current = _nextSlots;
		Dictionary<(string Class, string Number), float> previousSlots = _slots;
		_slots = current;
		_nextSlots = previousSlots;
		_hasLayout = true;
	}

	public (float Shift, float Alpha) GetOffset(string className, string number, double now)
	{
		if (!_animations.TryGetValue((className, number), out var state))
		{
			return (Shift: 0f, Alpha: 1f);
		}
		double progress = Math.Clamp((now - state.Start) / AnimationDuration, 0.0, 1.0);
		// Cubic ease-out: at half time, eased is 1 − 0.5³ = 0.875, so a +28 shift is drawn at 3.5,
		// and a fade from 0 is at 0.875 opacity.
		double eased = 1.0 - (1.0 - progress) * (1.0 - progress) * (1.0 - progress);
		return ((float)((double)state.From * (1.0 - eased)), (float)(state.Alpha0 + (1f - state.Alpha0) * eased));
	}
}
