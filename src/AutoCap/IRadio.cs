namespace NORMETO.AutoCap {
  /// <summary>Interface for HF Transceiver Radio Object.</summary>
  public interface IRadio {
    /// <summary>Property.  Operating Frequency in Hz.  Zero for no radio selected.</summary>
    decimal Frequency { get; }
  }
}
