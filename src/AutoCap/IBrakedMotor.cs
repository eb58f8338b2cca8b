namespace NORMETO.AutoCap {
  /// <summary>Interface for Motor Object.</summary>
  public interface IBrakedMotor: IMotor {
    /// <summary>Brake state.</summary>
    bool Brake { get; }
    /// <summary>Configure brake.</summary>
    /// <param name="enabled">Brake enabled flag.</param>
    /// <returns>The brake status.</returns>
    bool SetBraking(bool enabled);
  }
}
