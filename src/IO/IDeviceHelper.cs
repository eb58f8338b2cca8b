using System;

namespace NORMETO.IO {
  /// <summary>Helper object for serial/socket link.</summary>
  public interface IDeviceHelper: IDisposable {
    /// <summary>Event is raised for each unit of received data.</summary>
    event EventHandler<ReceivedDataEventArgs> DataReceived;
    /// <summary>Event is raised when serial port state changes.</summary>
    event EventHandler<LinkStateEventArgs> LinkStateChanged;

    /// <summary>Property.  True if device is open.</summary>
    bool IsOpen { get; }

    /// <summary>Method.  Start device.</summary>
    void Start();
    /// <summary>Method.  Write data to serial port.</summary>
    /// <param name="data">Data to send.</param>
    /// <returns>True if successful.</returns>
    bool Write(string data);

    /// <summary>Error counter, for diagnostics.</summary>
    uint Errors { get; }
  }
}
