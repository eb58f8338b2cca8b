using System;

namespace NORMETO.AutoCap {
  /// <summary>Interface for Sensor Object.</summary>
  public interface ISensor {
    /// <summary>Sensor data event.</summary>
    event EventHandler<SensorDataEvent> SensorData;
    /// <summary>Property.  Set if sensor reports raw output instead of compute SWR.</summary>
    bool ReadOnlySWR { get; set; }
    /// <summary>Property.  Set if sensor polls automatically.</summary>
    bool AutoPoll { get; set; }
    /// <summary>Method.  Request a read operation.</summary>
    void Poll();
  }
}
