namespace NORMETO.IO {
  /// <summary>Interface for starting a device.</summary>
  public interface IStart {
    /// <summary>Start the device.</summary>
    void Start();
  }
}
