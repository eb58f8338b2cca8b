/*
 * Carries one sensor reading through an event: SWR always has a value, while Power, Z, X and Phi
 * may be null.
 */
using System;

namespace NORMETO.AutoCap
{
    public class SensorDataEvent : EventArgs
    {
        public SensorData Data { get; set; }
    }

    public class SensorData
    {
        public String ID { get; set; }
        public decimal  SWR { get; set; }
        public decimal? Power { get; set; }
        public decimal? Z { get; set; }
        public decimal? X { get; set; }
        public decimal? Phi { get; set; }
    }
}
