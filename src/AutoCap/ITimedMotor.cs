namespace NORMETO.AutoCap {
  /// <summary>Interface for Timed Motor Object.</summary>
  public interface ITimedMotor: IMotor {
    /// <summary>Method.  Timed pulse.</summary>
    /// <param name="speed">Motor effort (negative is reverse.)</param>
    /// <param name="duration">Duration in seconds.</param>
    /// <returns>True if success, false non-fatal error.</returns>
    bool Pulse(decimal speed, decimal duration);

  }
}
