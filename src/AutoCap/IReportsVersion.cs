using System;

namespace NORMETO.AutoCap {
  /// <summary>Interface for device which reports its own verion number.</summary>
  public interface IReportsVersion  {
    /// <summary>Property.  Version String reported by device.</summary>
    string VersionString { get; }
  }
}
