namespace NORMETO.AutoCap {
  /// <summary>Interface for queriable version numbers.</summary>
  public interface IQueryVersion: IReportsVersion {
    /// <summary>Ask the device to send its version information.</summary>
    /// <returns>Data write success or failure.</returns>
    bool QueryVersion();
  }
}
