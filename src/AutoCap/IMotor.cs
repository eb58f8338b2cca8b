namespace NORMETO.AutoCap {
  /// <summary>Interface for Motor Object.</summary>
  public interface IMotor {
    /// <summary>Property.  Motor Polarity (forward flag.)</summary>
    bool MotorReversed { get; set; }
    /// <summary>Method.  Initiate constant motion.</summary>
    /// <param name="speed">Motor effort (negative is reverse.)</param>
    /// <returns>True if successful.</returns>
    bool Move(decimal speed = 0m);
  }
}
