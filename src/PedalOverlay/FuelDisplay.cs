/*
 * Holds an immutable snapshot of one fuel plan, its display formats and a set of on/off switches
 * that decide which fuel readouts an overlay shows. Create builds a snapshot from the app's fuel
 * options, and the switches for extra-lap readouts come out on only when extra laps are on in
 * those options. Renderers can read the field order through GetFieldAt and test each field with
 * IsEnabledAt. Derived properties such as Pit, ExtraLaps, Empty and Cells are computed from the
 * stored values on each read. Equality, hashing, ToString and Deconstruct follow the record-style
 * pattern over the stored values.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PedalOverlay {

	/// <summary>
	/// Since it is a readonly struct with init-only properties, a changed copy is made with a
	/// with-expression or a new constructor call, never by assignment after construction.
	/// </summary>
	internal readonly struct FuelDisplay: IEquatable<FuelDisplay> {
		/// <summary>
		/// With the defaults, every readout switch is on except TankBar, PitLight, StintLaps,
		/// RefuelScreen and Table, and ExtraCount is 2; Order's default is passed through unchanged
		/// as the packed field order.
		/// </summary>
		public FuelDisplay(TwitchAuth.FuelPlan View, TwitchAuth.DisplayFormat Formats = default(TwitchAuth.DisplayFormat), bool FuelLevel = true, bool LapsInRace = true, bool LastLap = true, bool Stops = true, bool Average = true, bool LapsRemain = true, bool Refuel = true, bool FuelAtEnd = true, bool ExtraAdd = true, bool ExtraTotal = true, int ExtraCount = 2, bool Needed = true, bool TankBar = false, bool PitLight = false, bool Captions = true, bool StintLaps = false, long Order = 36344967696L, bool RefuelScreen = false, bool Table = false) {
			this.View = View;
			this.Formats = Formats;
			this.FuelLevel = FuelLevel;
			this.LapsInRace = LapsInRace;
			this.LastLap = LastLap;
			this.Stops = Stops;
			this.Average = Average;
			this.LapsRemain = LapsRemain;
			this.Refuel = Refuel;
			this.FuelAtEnd = FuelAtEnd;
			this.ExtraAdd = ExtraAdd;
			this.ExtraTotal = ExtraTotal;
			this.ExtraCount = ExtraCount;
			this.Needed = Needed;
			this.TankBar = TankBar;
			this.Captions = Captions;
			this.Order = Order;
			this.RefuelScreen = RefuelScreen;
			this.PitLight = PitLight;
			this.StintLaps = StintLaps;
			this.Table = Table;
		}
		public TwitchAuth.FuelPlan View { get; init; }
		public TwitchAuth.DisplayFormat Formats { get; init; }
		public bool FuelLevel { get; init; }
		public bool LapsInRace { get; init; }
		public bool LastLap { get; init; }
		public bool Stops { get; init; }
		public bool Average { get; init; }
		public bool LapsRemain { get; init; }
		public bool Refuel { get; init; }
		public bool FuelAtEnd { get; init; }
		public bool ExtraAdd { get; init; }
		public bool ExtraTotal { get; init; }
		public int ExtraCount { get; init; }
		public bool Needed { get; init; }
		public bool TankBar { get; init; }
		public bool PitLight { get; init; }
		public bool Captions { get; init; }
		public bool StintLaps { get; init; }
		/// <summary>
		/// Packed field order; it is only read back through FuelOptions.FieldAt, so its layout is
		/// defined there rather than here.
		/// </summary>
		public long Order { get; init; }
		public bool RefuelScreen { get; init; }
		public bool Table { get; init; }
		/// <summary>
		/// ExtraAdd, ExtraTotal and Needed are each ANDed with options.ExtraLaps, so turning extra
		/// laps off hides all three while keeping their own settings in the options; ExtraCount is
		/// copied without that gate. Table is true only when options.Layout equals the value
		/// returned by Labels.cK().
		/// </summary>
		public static FuelDisplay Create(in TwitchAuth.FuelPlan v, RaceOverlay.App.FuelOptions options, TwitchAuth.DisplayFormat fmt) {
			return new FuelDisplay(v, fmt, options.FuelLevel, options.LapsInRace, options.LastLap, options.Stops, options.Average, options.LapsRemain, options.Refuel, options.FuelAtEnd, (((options.ExtraLaps && options.ExtraLapsAdd))), (((options.ExtraLaps && options.ExtraLapsTotal))), options.ExtraLapsCount, (((options.ExtraLaps && options.NeededAverage))), options.TankBar, options.PitLight, options.Captions, options.StintLaps, RaceOverlay.App.FuelOptions.PackOrder(options.Order), options.RefuelScreen, (((options.Layout == Localization.Labels.cK()))));
		}
		public bool Pit {
			get {
				// The pit state is reported only when the refuel screen is enabled, so an in-pit
				// plan with RefuelScreen off still gives false.
				if (this.RefuelScreen) {
					return this.View.InPit;
				}
				return false;
			}
		}
		/// <summary>
		/// Delegates to FuelOptions.FieldAt with the packed Order, so the index ranges and return
		/// values are whatever that method defines.
		/// </summary>
		public int GetFieldAt(int i) {
			return RaceOverlay.App.FuelOptions.FieldAt(this.Order, i);
		}
		/// <summary>
		/// Indices 0 to 7 each map to one readout switch; every other value, including negatives
		/// and anything above 7, falls to the default branch and returns StintLaps.
		/// </summary>
		public bool IsEnabledAt(int f) {
			bool result;
			switch (f) {
					case 0:
							result = this.FuelLevel;
							break;
					case 1:
							result = this.LapsInRace;
							break;
					case 2:
							result = this.LastLap;
							break;
					case 3:
							result = this.Stops;
							break;
					case 4:
							result = this.Average;
							break;
					case 5:
							result = this.LapsRemain;
							break;
					case 6:
							result = this.Refuel;
							break;
					case 7:
							result = this.FuelAtEnd;
							break;
					default:
							result = this.StintLaps;
							break;
			}
			return result;
		}
		/// <summary>
		/// True when any extra-lap readout is on: an add amount, a total amount, or the needed
		/// average.
		/// </summary>
		public bool ExtraLaps {
			get {
				return this.Amounts || this.Needed;
			}
		}
		public bool Empty {
			get {
				// True only when no readout would be drawn; Captions, Table, RefuelScreen and
				// ExtraCount are left out because they change how readouts look, not whether there
				// is one.
				return !this.FuelLevel && !this.LapsInRace && !this.LastLap && !this.Stops && !this.Average && !this.LapsRemain && !this.Refuel && !this.FuelAtEnd && !this.StintLaps && !this.ExtraLaps && !this.TankBar && !this.PitLight;
			}
		}
		public bool Amounts {
			get {
				return this.ExtraAdd || this.ExtraTotal;
			}
		}
		public bool Stint {
			get {
				// int.MinValue on the plan's Plus1.StintLaps marks that no stint lap count is
				// present, so any other value, zero included, counts as having one.
				return this.View.Plus1.StintLaps != int.MinValue;
			}
		}
		public int Cells {
			get {
				// ExtraCount is stored as given, and the clamp happens only here; for example 0
				// gives 1, 2 stays 2 and 7 gives 3.
				return Math.Clamp(this.ExtraCount, 1, 3);
			}
		}
		/// <summary>
		/// Builds a record-style text with the type label and opening brace from the label table,
		/// then the members, then '}'.
		/// </summary>
		public override string ToString() {
			StringBuilder builder = new StringBuilder();
			builder.Append(Localization.Labels.tr());
			builder.Append(Localization.Labels.Dz());
			// PrintMembers always returns true, so a space is always put before the closing brace.
			if (this.PrintMembers(builder)) {
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}
		/// <summary>
		/// Writes every stored value and then the derived properties Pit, ExtraLaps, Empty,
		/// Amounts, Stint and Cells, each preceded by its label from the label table; reading the
		/// derived ones evaluates them on the spot.
		/// </summary>
		private bool PrintMembers(StringBuilder builder) {
			builder.Append(Localization.Labels.SR());
			builder.Append(this.View.ToString());
			builder.Append(Localization.Labels.tS());
			builder.Append(this.Formats.ToString());
			builder.Append(Localization.Labels.ts());
			builder.Append(this.FuelLevel.ToString());
			builder.Append(Localization.Labels.tT());
			builder.Append(this.LapsInRace.ToString());
			builder.Append(Localization.Labels.tt());
			builder.Append(this.LastLap.ToString());
			builder.Append(Localization.Labels.kS());
			builder.Append(this.Stops.ToString());
			builder.Append(Localization.Labels.tU());
			builder.Append(this.Average.ToString());
			builder.Append(Localization.Labels.tu());
			builder.Append(this.LapsRemain.ToString());
			builder.Append(Localization.Labels.ti());
			builder.Append(this.Refuel.ToString());
			builder.Append(Localization.Labels.tV());
			builder.Append(this.FuelAtEnd.ToString());
			builder.Append(Localization.Labels.tv());
			builder.Append(this.ExtraAdd.ToString());
			builder.Append(Localization.Labels.tW());
			builder.Append(this.ExtraTotal.ToString());
			builder.Append(Localization.Labels.tw());
			builder.Append(this.ExtraCount.ToString());
			builder.Append(Localization.Labels.tX());
			builder.Append(this.Needed.ToString());
			builder.Append(Localization.Labels.tx());
			builder.Append(this.TankBar.ToString());
			builder.Append(Localization.Labels.tY());
			builder.Append(this.PitLight.ToString());
			builder.Append(Localization.Labels.ty());
			builder.Append(this.Captions.ToString());
			builder.Append(Localization.Labels.kY());
			builder.Append(this.StintLaps.ToString());
			builder.Append(Localization.Labels.tZ());
			builder.Append(this.Order.ToString());
			builder.Append(Localization.Labels.tz());
			builder.Append(this.RefuelScreen.ToString());
			builder.Append(Localization.Labels.UA());
			builder.Append(this.Table.ToString());
			builder.Append(Localization.Labels.@or());
			builder.Append(this.Pit.ToString());
			builder.Append(Localization.Labels.Ua());
			builder.Append(this.ExtraLaps.ToString());
			builder.Append(Localization.Labels.nJ());
			builder.Append(this.Empty.ToString());
			builder.Append(Localization.Labels.UB());
			builder.Append(this.Amounts.ToString());
			builder.Append(Localization.Labels.qf());
			builder.Append(this.Stint.ToString());
			builder.Append(Localization.Labels.Ub());
			builder.Append(this.Cells.ToString());
			return true;
		}
		public static bool operator !=(FuelDisplay left, FuelDisplay right) {
			// Defined through == so both operators always agree with Equals.
			return !((left == right));
		}
		public static bool operator ==(FuelDisplay left, FuelDisplay right) {
			return left.Equals(right);
		}
		public override int GetHashCode() {
			// Combines the 21 stored values in constructor order, multiplying the running hash by
			// -1521134295 before adding each next value's hash; derived properties are left out
			// since they follow from the stored ones, which keeps the hash in step with Equals.
			return (((((((((((((((((((EqualityComparer<TwitchAuth.FuelPlan>.Default.GetHashCode(this.View) * -1521134295 + EqualityComparer<TwitchAuth.DisplayFormat>.Default.GetHashCode(this.Formats)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.FuelLevel)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.LapsInRace)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.LastLap)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Stops)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Average)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.LapsRemain)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Refuel)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.FuelAtEnd)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.ExtraAdd)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.ExtraTotal)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.ExtraCount)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Needed)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.TankBar)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.PitLight)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Captions)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.StintLaps)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.Order)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.RefuelScreen)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Table);
		}
		public override bool Equals(object obj) {
			// A boxed FuelDisplay compares by value through the typed overload; any other type, or
			// null, gives false.
			return obj is FuelDisplay other && this.Equals(other);
		}
		public bool Equals(FuelDisplay other) {
			// Compares the same 21 stored values as GetHashCode using the default comparers, so
			// the plan and format types decide their own equality; this stops at the first
			// difference.
			return EqualityComparer<TwitchAuth.FuelPlan>.Default.Equals(this.View, other.View) && EqualityComparer<TwitchAuth.DisplayFormat>.Default.Equals(this.Formats, other.Formats) && EqualityComparer<bool>.Default.Equals(this.FuelLevel, other.FuelLevel) && EqualityComparer<bool>.Default.Equals(this.LapsInRace, other.LapsInRace) && EqualityComparer<bool>.Default.Equals(this.LastLap, other.LastLap) && EqualityComparer<bool>.Default.Equals(this.Stops, other.Stops) && EqualityComparer<bool>.Default.Equals(this.Average, other.Average) && EqualityComparer<bool>.Default.Equals(this.LapsRemain, other.LapsRemain) && EqualityComparer<bool>.Default.Equals(this.Refuel, other.Refuel) && EqualityComparer<bool>.Default.Equals(this.FuelAtEnd, other.FuelAtEnd) && EqualityComparer<bool>.Default.Equals(this.ExtraAdd, other.ExtraAdd) && EqualityComparer<bool>.Default.Equals(this.ExtraTotal, other.ExtraTotal) && EqualityComparer<int>.Default.Equals(this.ExtraCount, other.ExtraCount) && EqualityComparer<bool>.Default.Equals(this.Needed, other.Needed) && EqualityComparer<bool>.Default.Equals(this.TankBar, other.TankBar) && EqualityComparer<bool>.Default.Equals(this.PitLight, other.PitLight) && EqualityComparer<bool>.Default.Equals(this.Captions, other.Captions) && EqualityComparer<bool>.Default.Equals(this.StintLaps, other.StintLaps) && EqualityComparer<long>.Default.Equals(this.Order, other.Order) && EqualityComparer<bool>.Default.Equals(this.RefuelScreen, other.RefuelScreen) && EqualityComparer<bool>.Default.Equals(this.Table, other.Table);
		}
		/// <summary>
		/// Outputs come in the constructor's parameter order, so a positional deconstruction lines
		/// up with the constructor arguments.
		/// </summary>
		public void Deconstruct(out TwitchAuth.FuelPlan view, out TwitchAuth.DisplayFormat formats, out bool fuelLevel, out bool lapsInRace, out bool lastLap, out bool stops, out bool average, out bool lapsRemain, out bool refuel, out bool fuelAtEnd, out bool extraAdd, out bool extraTotal, out int extraCount, out bool needed, out bool tankBar, out bool pitLight, out bool captions, out bool stintLaps, out long order, out bool refuelScreen, out bool table) {
			view = this.View;
			formats = this.Formats;
			fuelLevel = this.FuelLevel;
			lapsInRace = this.LapsInRace;
			lastLap = this.LastLap;
			stops = this.Stops;
			average = this.Average;
			lapsRemain = this.LapsRemain;
			refuel = this.Refuel;
			fuelAtEnd = this.FuelAtEnd;
			extraAdd = this.ExtraAdd;
			extraTotal = this.ExtraTotal;
			extraCount = this.ExtraCount;
			needed = this.Needed;
			tankBar = this.TankBar;
			pitLight = this.PitLight;
			captions = this.Captions;
			stintLaps = this.StintLaps;
			order = this.Order;
			refuelScreen = this.RefuelScreen;
			table = this.Table;
		}
	}
}
