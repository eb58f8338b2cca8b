/*
 * Supplies StreamDeviceHelper with the stream of a TCP connection to the endpoint given at
 * construction; closing the client ends the reader's pending read.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NORMETO.IO {
  /// <summary>Link over a TCP connection to a device's endpoint.</summary>
  public class SocketHelper: StreamDeviceHelper {
    private readonly IPEndPoint m_EndPoint;
    private TcpClient m_Client;

    public SocketHelper(IPEndPoint ep) {
      m_EndPoint = ep;
    }

    protected override Stream OpenLink() {
      // The client is created for the endpoint's address family, so IPv6 endpoints connect too.
      m_Client = new TcpClient(m_EndPoint.AddressFamily);
      m_Client.Connect(m_EndPoint);
      return m_Client.GetStream();
    }

    protected override void CloseLink() {
      m_Client.Close();
    }
  }
}
