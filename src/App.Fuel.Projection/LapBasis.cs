/*
 * Holds four values as one immutable value: three integers that FuelPlan treats as hundredths, and
 * a flag. Equality, hashing, text output and deconstruction all walk the fields in the same order:
 * laps100, refuel100, atEnd100, tooBig. FuelPlan keeps an optional instance and rebuilds it with
 * `with` when converting units, replacing the three integers and copying the flag unchanged.
 */
namespace App.Fuel.Projection {
    internal readonly struct LapBasis : System.IEquatable<LapBasis> {
        private readonly int laps100;
        private readonly int refuel100;
        private readonly int atEnd100;
        private readonly bool tooBig;

        /// <summary>
        /// Parameters come in the same order that Deconstruct returns them, so a deconstructed
        /// value can be passed straight back in.
        /// </summary>
        public LapBasis(int laps100, int refuel100, int atEnd100, bool tooBig) {
            this.laps100 = laps100;
            this.refuel100 = refuel100;
            this.atEnd100 = atEnd100;
            this.tooBig = tooBig;
        }

        /// <summary>
        /// The init accessors let `with` expressions replace single values on a copy;
        /// FuelPlan.ToUnits uses this for Laps100, Refuel100 and AtEnd100.
        /// </summary>
        public int Laps100 {
            get {
                return laps100;
            }

            init {
                laps100 = value;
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

        public int AtEnd100 {
            get {
                return atEnd100;
            }

            init {
                atEnd100 = value;
            }
        }

        public bool TooBig {
            get {
                return tooBig;
            }

            init {
                tooBig = value;
            }
        }

        /// <summary>
        /// The text starts with two pieces from Localization.Labels and then the members. It always
        /// gets a space before the closing '}' because PrintMembers returns true in every case.
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(global::Localization.Labels.LE());
            builder.Append(global::Localization.Labels.Dz());
            if (PrintMembers(builder)) {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Each value follows its own Labels piece. The piece before Refuel100 is the same Labels
        /// member FuelPlan uses before its own Refuel100, and the flag prints as True or False.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder) {
            builder.Append(global::Localization.Labels.Le());
            builder.Append(Laps100.ToString());
            builder.Append(global::Localization.Labels.kt());
            builder.Append(Refuel100.ToString());
            builder.Append(global::Localization.Labels.LF());
            builder.Append(AtEnd100.ToString());
            builder.Append(global::Localization.Labels.Lf());
            builder.Append(TooBig.ToString());
            return true;
        }

        public static bool operator !=(LapBasis left, LapBasis right) {
            return !(left == right);
        }

        public static bool operator ==(LapBasis left, LapBasis right) {
            return left.Equals(right);
        }

        /// <summary>
        /// Starts from laps100's hash, then for each later field multiplies the running value by
        /// -1521134295 and adds that field's hash. Equals uses the same four fields, so equal
        /// values give equal hashes.
        /// </summary>
        public override int GetHashCode() {
            return ((
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(laps100) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(refuel100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(atEnd100)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(tooBig);
        }

        public override bool Equals(object obj) {
            return obj is LapBasis && Equals((LapBasis)obj);
        }

        /// <summary>
        /// Two values are equal only when all four fields match; the comparison stops at the first
        /// mismatch.
        /// </summary>
        public bool Equals(LapBasis other) {
            return
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(laps100, other.laps100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(refuel100, other.refuel100) &&
                System.Collections.Generic.EqualityComparer<int>.Default.Equals(atEnd100, other.atEnd100) &&
                System.Collections.Generic.EqualityComparer<bool>.Default.Equals(tooBig, other.tooBig);
        }

        /// <summary>
        /// Supports positional deconstruction such as `var (laps, refuel, atEnd, tooBig) = basis`.
        /// </summary>
        public void Deconstruct(
            out int laps100,
            out int refuel100,
            out int atEnd100,
            out bool tooBig) {
            laps100 = Laps100;
            refuel100 = Refuel100;
            atEnd100 = AtEnd100;
            tooBig = TooBig;
        }
    }
}
