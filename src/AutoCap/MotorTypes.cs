namespace NORMETO.AutoCap {
  /// <summary>Valid Motor Types.</summary>
  public enum MotorTypes {
    /// <summary>RS-232 Motor.</summary>
    RS232,
    /// <summary>RS-232 Motor On Control Chassis.</summary>
    RS232Bridge,
    /// <summary>AutoCap V1 Open Collector Motor (COM + USB.)</summary>
    AutoCapV1,
    /// <summary>Simulated Hardware.</summary>
    Sim,
  }
}
