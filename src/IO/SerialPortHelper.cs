using System.IO;
using System.IO.Ports;

namespace NORMETO.IO {
  /// <summary>Link over a serial port, which the caller configures before Start.</summary>
  public class SerialPortHelper: StreamDeviceHelper {
    private readonly SerialPort m_Port;

    public SerialPortHelper(SerialPort port) {
      m_Port = port;
    }

    protected override Stream OpenLink() {
      // The timeout lets the reading thread see Dispose even when the device is silent.
      m_Port.ReadTimeout = 100;
      m_Port.Open();
      return m_Port.BaseStream;
    }

    protected override void CloseLink() {
      m_Port.Close();
    }
  }
}
