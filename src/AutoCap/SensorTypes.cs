namespace NORMETO.AutoCap {
  /// <summary>Valid Sensor Types.</summary>
  public enum SensorTypes {
    /// <summary>LP-100A Sensor (COM port.)</summary>
    LP100A,
    /// <summary>AutoCap V1 Open Collector Sensor (COM port + USB.)</summary>
    AutoCapV1,
    /// <summary>Simulated Hardware.</summary>
    Sim,
  }
}
