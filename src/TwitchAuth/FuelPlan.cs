/*
 * Holds one immutable snapshot of a fuel plan: fuel and lap figures scaled by 100, pit-stop
 * figures scaled by 10 or 1000, three forecasts, a pit light and an optional LapBasis. Any int may
 * hold Unset to mean it has no value, and the conversion helpers pass that marker through
 * untouched. ToUnits rescales the fuel and lap figures for a DisplayFormat by copying the plan
 * with `with`. WithLive overlays the pit-stop fields of a second plan onto this one, and
 * ForecastFor picks one of the three forecasts. The static constructor builds three sample plans,
 * each copied from the one before.
 */
namespace TwitchAuth {
    internal readonly struct FuelPlan : System.IEquatable<FuelPlan> {
        /// <summary>
        /// ConvertFuel reads fields ending in 100 as hundredths, and ConvertTenths reads the three
        /// converted fields ending in 10 as tenths. The fields ending in 1000 are never rescaled
        /// here, and ints with no suffix, such as stops and stintLaps, are copied unchanged by
        /// ToUnits.
        /// </summary>
        private readonly int level100;
        private readonly int lapsInRace100;
        private readonly int lastLap100;
        private readonly int stops;
        private readonly int average100;
        private readonly int lapsRemain100;
        private readonly int refuel100;
        private readonly int fuelAtEnd100;
        private readonly bool refuelTooBig;
        /// <summary>
        /// ForecastFor returns plus1 for 1 and plus2 for 2, and plus3 for any other count. ToUnits
        /// converts three fuel amounts inside each one.
        /// </summary>
        private readonly global::App.Fuel.Projection.FuelForecast plus1;
        private readonly global::App.Fuel.Projection.FuelForecast plus2;
        private readonly global::App.Fuel.Projection.FuelForecast plus3;
        private readonly int tankFill1000;
        private readonly int tankNeed1000;
        /// <summary>
        /// ToUnits copies the light as is, and WithLive keeps this plan's light rather than the
        /// live one.
        /// </summary>
        private readonly RaceOverlay.Race.PitLight light;
        private readonly int stintLaps;
        /// <summary>
        /// The fields from inPit through lasts10 are the nine that WithLive replaces from a live
        /// plan. The constructor defaults them to Unset or false.
        /// </summary>
        private readonly bool inPit;
        private readonly int added10;
        private readonly int ordered10;
        private readonly int fill1000;
        private readonly int readyIn10;
        private readonly int repairs10;
        private readonly bool done;
        private readonly int tankAfter10;
        private readonly int lasts10;
        private readonly int stint100;
        /// <summary>
        /// Null means no basis. ToUnits converts it only when a value is present.
        /// </summary>
        private readonly System.Nullable<global::App.Fuel.Projection.LapBasis> lastLapBasis;

        /// <summary>
        /// Equals int.MinValue and is used as the no-value marker. The Convert helpers return it
        /// unchanged instead of scaling it, so a missing value stays missing after ToUnits. The
        /// constructor's optional defaults use the same literal.
        /// </summary>
        public const int Unset = -2147483648;

        /// <summary>
        /// Assigned only in the static constructor, where it is the base that InPitSample and
        /// Finished are copied from.
        /// </summary>
        public static readonly FuelPlan Initial;

        /// <summary>
        /// Initial with the pit-stop fields filled in and Done still false.
        /// </summary>
        public static readonly FuelPlan InPitSample;

        /// <summary>
        /// InPitSample with the fill completed and Done set to true.
        /// </summary>
        public static readonly FuelPlan Finished;

        /// <summary>
        /// The first twelve parameters are required. Every optional int defaults to Unset, the
        /// light to Off, both flags to false and lastLapBasis to null, so a plan built from the
        /// twelve alone carries no tank, stint or pit-stop data.
        /// </summary>
        public FuelPlan(
            int level100,
            int lapsInRace100,
            int lastLap100,
            int stops,
            int average100,
            int lapsRemain100,
            int refuel100,
            int fuelAtEnd100,
            bool refuelTooBig,
            global::App.Fuel.Projection.FuelForecast plus1,
            global::App.Fuel.Projection.FuelForecast plus2,
            global::App.Fuel.Projection.FuelForecast plus3,
            int tankFill1000 = -2147483648,
            int tankNeed1000 = -2147483648,
            RaceOverlay.Race.PitLight light = RaceOverlay.Race.PitLight.Off,
            int stintLaps = -2147483648,
            bool inPit = false,
            int added10 = -2147483648,
            int ordered10 = -2147483648,
            int fill1000 = -2147483648,
            int readyIn10 = -2147483648,
            int repairs10 = -2147483648,
            bool done = false,
            int tankAfter10 = -2147483648,
            int lasts10 = -2147483648,
            int stint100 = -2147483648,
            System.Nullable<global::App.Fuel.Projection.LapBasis> lastLapBasis = default) {
            this.level100 = level100;
            this.lapsInRace100 = lapsInRace100;
            this.lastLap100 = lastLap100;
            this.stops = stops;
            this.average100 = average100;
            this.lapsRemain100 = lapsRemain100;
            this.refuel100 = refuel100;
            this.fuelAtEnd100 = fuelAtEnd100;
            this.refuelTooBig = refuelTooBig;
            this.plus1 = plus1;
            this.plus2 = plus2;
            this.plus3 = plus3;
            this.tankFill1000 = tankFill1000;
            this.tankNeed1000 = tankNeed1000;
            this.light = light;
            this.stintLaps = stintLaps;
            this.inPit = inPit;
            this.added10 = added10;
            this.ordered10 = ordered10;
            this.fill1000 = fill1000;
            this.readyIn10 = readyIn10;
            this.repairs10 = repairs10;
            this.done = done;
            this.tankAfter10 = tankAfter10;
            this.lasts10 = lasts10;
            this.stint100 = stint100;
            this.lastLapBasis = lastLapBasis;
        }

        /// <summary>
        /// Every property has an init accessor so that `with` expressions in ToUnits, WithLive and
        /// the static constructor can replace single fields on a copy. Outside such initialisers
        /// the struct cannot be changed.
        /// </summary>
        public int Level100 {
            get {
                return level100;
            }

            init {
                level100 = value;
            }
        }

        public int LapsInRace100 {
            get {
                return lapsInRace100;
            }

            init {
                lapsInRace100 = value;
            }
        }

        public int LastLap100 {
            get {
                return lastLap100;
            }

            init {
                lastLap100 = value;
            }
        }

        /// <summary>
        /// A plain count; ToUnits copies it without conversion.
        /// </summary>
        public int Stops {
            get {
                return stops;
            }

            init {
                stops = value;
            }
        }

        public int Average100 {
            get {
                return average100;
            }

            init {
                average100 = value;
            }
        }

        public int LapsRemain100 {
            get {
                return lapsRemain100;
            }

            init {
                lapsRemain100 = value;
            }
        }

        public int Refuel100 {
            get {
                return refuel100;
            }

            init {
                refuel100 = value;
            }
        }

        public int FuelAtEnd100 {
            get {
                return fuelAtEnd100;
            }

            init {
                fuelAtEnd100 = value;
            }
        }

        public bool RefuelTooBig {
            get {
                return refuelTooBig;
            }

            init {
                refuelTooBig = value;
            }
        }

        public global::App.Fuel.Projection.FuelForecast Plus1 {
            get {
                return plus1;
            }

            init {
                plus1 = value;
            }
        }

        public global::App.Fuel.Projection.FuelForecast Plus2 {
            get {
                return plus2;
            }

            init {
                plus2 = value;
            }
        }

        public global::App.Fuel.Projection.FuelForecast Plus3 {
            get {
                return plus3;
            }

            init {
                plus3 = value;
            }
        }

        /// <summary>
        /// Stays on the 1000 scale; ToUnits does not touch it, and WithLive keeps this plan's
        /// value.
        /// </summary>
        public int TankFill1000 {
            get {
                return tankFill1000;
            }

            init {
                tankFill1000 = value;
            }
        }

        public int TankNeed1000 {
            get {
                return tankNeed1000;
            }

            init {
                tankNeed1000 = value;
            }
        }

        public RaceOverlay.Race.PitLight Light {
            get {
                return light;
            }

            init {
                light = value;
            }
        }

        /// <summary>
        /// A plain count that ToUnits copies unchanged, unlike Stint100, which goes through
        /// ConvertLaps.
        /// </summary>
        public int StintLaps {
            get {
                return stintLaps;
            }

            init {
                stintLaps = value;
            }
        }

        public bool InPit {
            get {
                return inPit;
            }

            init {
                inPit = value;
            }
        }

        public int Added10 {
            get {
                return added10;
            }

            init {
                added10 = value;
            }
        }

        public int Ordered10 {
            get {
                return ordered10;
            }

            init {
                ordered10 = value;
            }
        }

        /// <summary>
        /// Left on the 1000 scale by ToUnits, so it can be compared directly with the values in the
        /// sample plans.
        /// </summary>
        public int Fill1000 {
            get {
                return fill1000;
            }

            init {
                fill1000 = value;
            }
        }

        public int ReadyIn10 {
            get {
                return readyIn10;
            }

            init {
                readyIn10 = value;
            }
        }

        public int Repairs10 {
            get {
                return repairs10;
            }

            init {
                repairs10 = value;
            }
        }

        public bool Done {
            get {
                return done;
            }

            init {
                done = value;
            }
        }

        public int TankAfter10 {
            get {
                return tankAfter10;
            }

            init {
                tankAfter10 = value;
            }
        }

        public int Lasts10 {
            get {
                return lasts10;
            }

            init {
                lasts10 = value;
            }
        }

        public int Stint100 {
            get {
                return stint100;
            }

            init {
                stint100 = value;
            }
        }

        public System.Nullable<global::App.Fuel.Projection.LapBasis> LastLapBasis {
            get {
                return lastLapBasis;
            }

            init {
                lastLapBasis = value;
            }
        }

        /// <summary>
        /// Returns a converted copy and leaves the `in` plan as it was. One ConversionContext
        /// carries the unit system and digit count to each helper by reference, and the helpers
        /// only read it.
        /// </summary>
        public static FuelPlan ToUnits(in FuelPlan plan, DisplayFormat format) {
            ConversionContext context = default;
            context.Units = format.Units;
            context.FuelDigits = format.FuelDigits;

            // A null LastLapBasis stays null in the result. A present one has its lap count and
            // two fuel amounts converted, and its TooBig flag is copied as is.
            System.Nullable<global::App.Fuel.Projection.LapBasis> lastBasis = plan.LastLapBasis;
            System.Nullable<global::App.Fuel.Projection.LapBasis> convertedBasis = null;
            if (lastBasis.HasValue) {
                // GetValueOrDefault returns the stored basis here because HasValue was checked
                // just above.
                global::App.Fuel.Projection.LapBasis basis = lastBasis.GetValueOrDefault();
                convertedBasis = basis with {
                    Laps100 = ConvertLaps(basis.Laps100, ref context),
                    Refuel100 = ConvertFuel(basis.Refuel100, ref context),
                    AtEnd100 = ConvertFuel(basis.AtEnd100, ref context)
                };
            }

            // Fuel amounts, including LastLap100 and Average100, go through ConvertFuel. Lap
            // counts, including Stint100, go through ConvertLaps, which only rounds. Added10,
            // Ordered10 and TankAfter10 go through ConvertTenths. Fields not named here are copied
            // unchanged and stay in their original scale: Stops, StintLaps, the 1000-scaled
            // values, ReadyIn10, Repairs10, Lasts10, Light and the flags.
            FuelPlan converted = plan with {
                Level100 = ConvertFuel(plan.Level100, ref context),
                LapsInRace100 = ConvertLaps(plan.LapsInRace100, ref context),
                LastLap100 = ConvertFuel(plan.LastLap100, ref context),
                Average100 = ConvertFuel(plan.Average100, ref context),
                LapsRemain100 = ConvertLaps(plan.LapsRemain100, ref context),
                Refuel100 = ConvertFuel(plan.Refuel100, ref context),
                FuelAtEnd100 = ConvertFuel(plan.FuelAtEnd100, ref context),
                Plus1 = ConvertForecast(plan.Plus1, ref context),
                Plus2 = ConvertForecast(plan.Plus2, ref context),
                Plus3 = ConvertForecast(plan.Plus3, ref context),
                Stint100 = ConvertLaps(plan.Stint100, ref context),
                LastLapBasis = convertedBasis,
                Added10 = ConvertTenths(plan.Added10, ref context),
                Ordered10 = ConvertTenths(plan.Ordered10, ref context),
                TankAfter10 = ConvertTenths(plan.TankAfter10, ref context)
            };

            return converted;
        }

        /// <summary>
        /// Maps 1 to Plus1 and 2 to Plus2. Every other value, including 0, negatives and anything
        /// above 3, falls to Plus3, so any input yields a forecast.
        /// </summary>
        public global::App.Fuel.Projection.FuelForecast ForecastFor(int extraLaps) {
            global::App.Fuel.Projection.FuelForecast forecast;
            switch (extraLaps) {
                case 1:
                forecast = Plus1;
                break;
                case 2:
                forecast = Plus2;
                break;
                default:
                forecast = Plus3;
                break;
            }

            return forecast;
        }

        /// <summary>
        /// Keeps all of this plan's projection, forecast, tank, light and stint values and takes
        /// only the nine pit-stop fields from live: InPit, Added10, Ordered10, Fill1000, ReadyIn10,
        /// Repairs10, Done, TankAfter10 and Lasts10. Unset values in live are copied too, so they
        /// replace any values set here.
        /// </summary>
        public FuelPlan WithLive(in FuelPlan live) {
            FuelPlan merged = this with {
                InPit = live.InPit,
                Added10 = live.Added10,
                Ordered10 = live.Ordered10,
                Fill1000 = live.Fill1000,
                ReadyIn10 = live.ReadyIn10,
                Repairs10 = live.Repairs10,
                Done = live.Done,
                TankAfter10 = live.TankAfter10,
                Lasts10 = live.Lasts10
            };
            return merged;
        }

        /// <summary>
        /// Uses the same layout as LapBasis.ToString: two Labels pieces, then the members, then a
        /// space and '}', since PrintMembers always returns true.
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Localization.Labels.kQ());
            builder.Append(Localization.Labels.Dz());
            if (PrintMembers(builder)) {
                builder.Append(' ');
            }

            builder.Append(value: '}');
            return builder.ToString();
        }

        /// <summary>
        /// Writes all 27 values in field order, each after its own Labels piece. Unset prints as
        /// -2147483648, and forecasts and the LapBasis use their own ToString. A null LastLapBasis
        /// adds nothing after its piece, because Nullable.ToString gives an empty string when there
        /// is no value.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder) {
            builder.Append(Localization.Labels.kq());
            builder.Append(Level100.ToString());
            builder.Append(Localization.Labels.kR());
            builder.Append(LapsInRace100.ToString());
            builder.Append(Localization.Labels.kr());
            builder.Append(LastLap100.ToString());
            builder.Append(Localization.Labels.kS());
            builder.Append(Stops.ToString());
            builder.Append(Localization.Labels.ks());
            builder.Append(Average100.ToString());
            builder.Append(Localization.Labels.kT());
            builder.Append(LapsRemain100.ToString());
            builder.Append(Localization.Labels.kt());
            builder.Append(Refuel100.ToString());
            builder.Append(Localization.Labels.kU());
            builder.Append(FuelAtEnd100.ToString());
            builder.Append(Localization.Labels.ku());
            builder.Append(RefuelTooBig.ToString());
            builder.Append(Localization.Labels.kV());
            builder.Append(Plus1.ToString());
            builder.Append(Localization.Labels.kv());
            builder.Append(Plus2.ToString());
            builder.Append(Localization.Labels.kW());
            builder.Append(Plus3.ToString());
            builder.Append(Localization.Labels.kw());
            builder.Append(TankFill1000.ToString());
            builder.Append(Localization.Labels.kX());
            builder.Append(TankNeed1000.ToString());
            builder.Append(Localization.Labels.kx());
            builder.Append(Light.ToString());
            builder.Append(Localization.Labels.kY());
            builder.Append(StintLaps.ToString());
            builder.Append(Localization.Labels.ky());
            builder.Append(InPit.ToString());
            builder.Append(Localization.Labels.kZ());
            builder.Append(Added10.ToString());
            builder.Append(Localization.Labels.kz());
            builder.Append(Ordered10.ToString());
            builder.Append(Localization.Labels.LA());
            builder.Append(Fill1000.ToString());
            builder.Append(Localization.Labels.La());
            builder.Append(ReadyIn10.ToString());
            builder.Append(Localization.Labels.LB());
            builder.Append(Repairs10.ToString());
            builder.Append(Localization.Labels.Lb());
            builder.Append(Done.ToString());
            builder.Append(Localization.Labels.LC());
            builder.Append(TankAfter10.ToString());
            builder.Append(Localization.Labels.Lc());
            builder.Append(Lasts10.ToString());
            builder.Append(Localization.Labels.LD());
            builder.Append(Stint100.ToString());
            builder.Append(Localization.Labels.Ld());
            builder.Append(LastLapBasis.ToString());
            return true;
        }

        public static bool operator !=(FuelPlan left, FuelPlan right) {
            return !(left == right);
        }

        public static bool operator ==(FuelPlan left, FuelPlan right) {
            return left.Equals(right);
        }

        /// <summary>
        /// Starts from level100's hash, then for each of the other 26 fields in declaration order
        /// multiplies the running value by -1521134295 and adds that field's hash. The field set
        /// matches Equals, so equal plans hash alike.
        /// </summary>
        public override int GetHashCode() {
            return (((((((((((((((((((((((((
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(level100) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(lapsInRace100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(lastLap100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(stops)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(average100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(lapsRemain100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(refuel100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(fuelAtEnd100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(refuelTooBig)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.GetHashCode(plus1)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.GetHashCode(plus2)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.GetHashCode(plus3)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(tankFill1000)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(tankNeed1000)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<RaceOverlay.Race.PitLight>.Default.GetHashCode(light)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(stintLaps)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(inPit)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(added10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(ordered10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(fill1000)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(readyIn10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(repairs10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(done)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(tankAfter10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(lasts10)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(stint100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<System.Nullable<global::App.Fuel.Projection.LapBasis>>.Default.GetHashCode(lastLapBasis);
        }

        /// <summary>
        /// Returns false for null and for any boxed type other than FuelPlan, including a boxed
        /// LapBasis. Otherwise it unboxes and compares field by field.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is FuelPlan && Equals((FuelPlan)obj);
        }

        /// <summary>
        /// Compares all 27 fields with their default comparers and stops at the first mismatch. Two
        /// Unset values count as equal. The Nullable comparer treats two null LastLapBasis values
        /// as equal and a null against a present one as unequal.
        /// </summary>
        public bool Equals(FuelPlan other) {
            return
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(level100, other.level100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(lapsInRace100, other.lapsInRace100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(lastLap100, other.lastLap100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(stops, other.stops) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(average100, other.average100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(lapsRemain100, other.lapsRemain100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(refuel100, other.refuel100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(fuelAtEnd100, other.fuelAtEnd100) &&
                System.Collections.Generic.EqualityComparer<bool>.Default.Equals(refuelTooBig, other.refuelTooBig) &&
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.Equals(plus1, other.plus1) &&
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.Equals(plus2, other.plus2) &&
                System.Collections.Generic.EqualityComparer<global::App.Fuel.Projection.FuelForecast>.Default.Equals(plus3, other.plus3) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(tankFill1000, other.tankFill1000) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(tankNeed1000, other.tankNeed1000) &&
                System.Collections.Generic.EqualityComparer<RaceOverlay.Race.PitLight>.Default.Equals(light, other.light) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(stintLaps, other.stintLaps) &&
                System.Collections.Generic.EqualityComparer<bool>.Default.Equals(inPit, other.inPit) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(added10, other.added10) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(ordered10, other.ordered10) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(fill1000, other.fill1000) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(readyIn10, other.readyIn10) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(repairs10, other.repairs10) &&
                System.Collections.Generic.EqualityComparer<bool>.Default.Equals(done, other.done) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(tankAfter10, other.tankAfter10) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(lasts10, other.lasts10) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(stint100, other.stint100) &&
                System.Collections.Generic.EqualityComparer<System.Nullable<global::App.Fuel.Projection.LapBasis>>.Default.Equals(
                    lastLapBasis,
                    other.lastLapBasis);
        }

        /// <summary>
        /// Returns values in constructor order, so positional deconstruction needs all 27 targets.
        /// </summary>
        public void Deconstruct(
            out int level100,
            out int lapsInRace100,
            out int lastLap100,
            out int stops,
            out int average100,
            out int lapsRemain100,
            out int refuel100,
            out int fuelAtEnd100,
            out bool refuelTooBig,
            out global::App.Fuel.Projection.FuelForecast plus1,
            out global::App.Fuel.Projection.FuelForecast plus2,
            out global::App.Fuel.Projection.FuelForecast plus3,
            out int tankFill1000,
            out int tankNeed1000,
            out RaceOverlay.Race.PitLight light,
            out int stintLaps,
            out bool inPit,
            out int added10,
            out int ordered10,
            out int fill1000,
            out int readyIn10,
            out int repairs10,
            out bool done,
            out int tankAfter10,
            out int lasts10,
            out int stint100,
            out System.Nullable<global::App.Fuel.Projection.LapBasis> lastLapBasis) {
            level100 = Level100;
            lapsInRace100 = LapsInRace100;
            lastLap100 = LastLap100;
            stops = Stops;
            average100 = Average100;
            lapsRemain100 = LapsRemain100;
            refuel100 = Refuel100;
            fuelAtEnd100 = FuelAtEnd100;
            refuelTooBig = RefuelTooBig;
            plus1 = Plus1;
            plus2 = Plus2;
            plus3 = Plus3;
            tankFill1000 = TankFill1000;
            tankNeed1000 = TankNeed1000;
            light = Light;
            stintLaps = StintLaps;
            inPit = InPit;
            added10 = Added10;
            ordered10 = Ordered10;
            fill1000 = Fill1000;
            readyIn10 = ReadyIn10;
            repairs10 = Repairs10;
            done = Done;
            tankAfter10 = TankAfter10;
            lasts10 = Lasts10;
            stint100 = Stint100;
            lastLapBasis = LastLapBasis;
        }

        /// <summary>
        /// The statements must stay in this order: InPitSample copies Initial, and Finished copies
        /// InPitSample. A copy taken before its source is assigned would start from
        /// default(FuelPlan), whose ints are 0 rather than Unset and whose LastLapBasis is null.
        /// </summary>
        static FuelPlan() {
            // Gives every field a fixed value. The pit-stop fields from Added10 to Lasts10 are
            // Unset and Done is false, so this plan carries no pit-stop data, while LastLapBasis
            // is present.
            Initial = new FuelPlan(
                3339,
                2451,
                287,
                1,
                285,
                1172,
                3696,
                50,
                false,
                new global::App.Fuel.Projection.FuelForecast(
                    3420,
                    6759,
                    263,
                    Unset),
                new global::App.Fuel.Projection.FuelForecast(
                    3135,
                    6474,
                    243,
                    Unset),
                new global::App.Fuel.Projection.FuelForecast(
                    2850,
                    6189,
                    227,
                    Unset),
                417,
                880,
                RaceOverlay.Race.PitLight.Green,
                25,
                false,
                Unset,
                Unset,
                Unset,
                Unset,
                Unset,
                false,
                Unset,
                Unset,
                2454,
                new System.Nullable<global::App.Fuel.Projection.LapBasis>(
                    new global::App.Fuel.Projection.LapBasis(
                        1163,
                        3745,
                        50,
                        false)));
            // Fills the pit-stop fields on a copy of Initial, leaving all projection values as
            // they were. Added10 of 130 is half of Ordered10's 260, matching Fill1000 of 500 on
            // the 1000 scale.
            FuelPlan sample = Initial with {
                InPit = true,
                Added10 = 130,
                Ordered10 = 260,
                Fill1000 = 500,
                ReadyIn10 = 50,
                Repairs10 = 0,
                TankAfter10 = 506,
                Lasts10 = 178
            };
            InPitSample = sample;

            // Completes the fill: Added10 now equals Ordered10 at 260, Fill1000 reaches 1000,
            // ReadyIn10 drops to 0 and Done is set. InPit, Repairs10 0, TankAfter10 506 and
            // Lasts10 178 carry over from InPitSample.
            sample = InPitSample with {
                Added10 = 260,
                Fill1000 = 1000,
                ReadyIn10 = 0,
                Done = true
            };
            Finished = sample;
        }

        /// <summary>
        /// Reads the value as hundredths, converts it with Units.Fuel for the chosen unit system,
        /// and turns the result back into hundredths with FuelMath.ToHundredths using FuelDigits.
        /// For example, 3339 enters the conversion as 33.39. Unset skips all of this and comes back
        /// as Unset.
        /// </summary>
        private static int ConvertFuel(int value, ref ConversionContext context) {
            if (value != Unset) {
                return global::LapTiming.FuelMath.ToHundredths(Units.Fuel(value / 100d, context.Units), context.FuelDigits);
            }

            return Unset;
        }

        /// <summary>
        /// Applies no unit conversion; the stored hundredths are only rounded by
        /// FuelMath.RoundHundredths with FuelDigits.
        /// </summary>
        private static int ConvertLaps(int value, ref ConversionContext context) {
            if (value != Unset) {
                return global::LapTiming.FuelMath.RoundHundredths(value, context.FuelDigits);
            }

            return Unset;
        }

        /// <summary>
        /// Works like ConvertFuel but for values stored in tenths. For example, 130 becomes 13.0,
        /// is converted by Units.Fuel, multiplied back by 10 and rounded half away from zero, so a
        /// converted 3.46 gives 34.6 and is stored as 35.
        /// </summary>
        private static int ConvertTenths(int value, ref ConversionContext context) {
            if (value != Unset) {
                return (int)System.Math.Round(Units.Fuel(value / 10d, context.Units) * 10d, System.MidpointRounding.AwayFromZero);
            }

            return Unset;
        }

        /// <summary>
        /// Converts only Add100, Total100 and Needed100 through ConvertFuel; `with` copies every
        /// other member of the forecast as it is.
        /// </summary>
        private static global::App.Fuel.Projection.FuelForecast ConvertForecast(global::App.Fuel.Projection.FuelForecast forecast, ref ConversionContext context) {
            global::App.Fuel.Projection.FuelForecast converted = forecast with {
                Add100 = ConvertFuel(forecast.Add100, ref context),
                Total100 = ConvertFuel(forecast.Total100, ref context),
                Needed100 = ConvertFuel(forecast.Needed100, ref context)
            };
            return converted;
        }

        /// <summary>
        /// Holds the unit system and digit count that ToUnits takes from the DisplayFormat. It is
        /// passed by ref to each helper, and none of them write to it.
        /// </summary>
        private struct ConversionContext {
            public RaceOverlay.Race.UnitSystem Units;
            public int FuelDigits;
        }
    }
}
