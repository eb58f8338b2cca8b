namespace NORMETO.AutoCap {
  /// <summary>
  /// Start maps every value without its own case, None included, to NullRadio.
  /// </summary>
  public enum RadioTypes {
    /// <summary>No Radio CAT interface.</summary>
    None,
    /// <summary>Use HRD Radio CAT interface.</summary>
    HRD,
    /// <summary>Use FLDigi Radio CAT interface.</summary>
    FLDigi,
    /// <summary>Simulated Hardware.</summary>
    Sim,
  }
}
