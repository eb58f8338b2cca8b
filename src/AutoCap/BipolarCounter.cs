/*
 * Keeps a saturating up and down tally of input signs. Each Update moves Value one step toward the
 * input's sign, clamped to plus or minus Limit, and a zero input holds it. Sign reports the
 * current direction, while BinarySign always picks a side.
 */
namespace NORMETO.AutoCap {
    public class BipolarCounter {
        /// <summary>
        /// Counts every update since the last reset, holds included.
        /// </summary>
        private ulong m_Count;
        private long m_Value;
        private int m_LastInput;
        public int Limit { get; set; }

        public int Sign {
            get {
                if (this.m_Value < 0) { return -1; }
                if (this.m_Value > 0) { return 1; }
                return 0;
            }
        }

        /// <summary>
        /// Never returns 0: it falls back to the last input's sign, then to +1. After Up and then
        /// Down from zero, Value is 0 but BinarySign is -1.
        /// </summary>
        public int BinarySign {
            get {
                var sign = this.Sign;
                if (sign != 0) { return sign; }
                if (this.m_LastInput != 0) { return this.m_LastInput; }
                return 1;
            }
        }

        public long Value { get { return this.m_Value; } }
        public int LastInput { get { return this.m_LastInput; } }

        public BipolarCounter() {
            this.Reset();
            // Reset(0) does not read Limit, so calling it before Limit is set does no harm.
            this.Limit = 3;
        }

        // reset with an optional initial value
        public void Reset(int value=0) {
            if (value == 0) {
                this.m_Value = 0L;
                this.m_Count = 0UL;
                this.m_LastInput = 0;
            } else {
                this.m_Count = 1UL;
                if (value > this.Limit) {
                    this.m_Value = this.Limit;
                } else if (value < -this.Limit) {
                    this.m_Value = -this.Limit;
                } else {
                    this.m_Value = value;
                }
                if (value > 0) {
                    this.m_LastInput = 1;
                } else if (value < 0) {
                    this.m_LastInput = -1;
                } else {
                    this.m_LastInput = 0;
                }
            }
        }

        public void Update(decimal value) {
            if (value < 0) {
                this.Down();
            } else if (value > 0) {
                this.Up();
            } else {
                this.Hold();
            }
        }

        /// <summary>
        /// A NaN input fails both comparisons and is treated as a hold.
        /// </summary>
        public void Update(double value) {
            if (value < 0) {
                this.Down();
            } else if (value > 0) {
                this.Up();
            } else {
                this.Hold();
            }
        }

        public void Update(float value) {
            if (value < 0) {
                this.Down();
            } else if (value > 0) {
                this.Up();
            } else {
                this.Hold();
            }
        }

        public void Update(int value) {
            if (value < 0) {
                this.Down();
            } else if (value > 0) {
                this.Up();
            } else {
                this.Hold();
            }
        }

        private void Up() {
            // Value stops at Limit, but the count and LastInput still change.
            if (this.m_Value < this.Limit) { this.m_Value++; }
            this.m_Count++;
            this.m_LastInput = 1;
        }

        private void Down() {
            if (this.m_Value > -this.Limit) { this.m_Value--; }
            this.m_Count++;
            this.m_LastInput = -1;
        }

        private void Hold() {
            this.m_Count++;
            this.m_LastInput = 0;
        }
    }
}
