using System;
using System.IO;
using System.Text;
using System.Threading;

namespace NORMETO.IO {
  /// <summary>
  /// Common part of the serial and socket links: the derived class opens a stream, which is then
  /// read on a thread of its own (Mono never raises SerialPort.DataReceived) and written one byte
  /// per char.
  /// </summary>
  public abstract class StreamDeviceHelper: IDeviceHelper {
    private Stream m_Stream;
    private Thread m_Thread;
    private bool m_Quit;

    public event EventHandler<ReceivedDataEventArgs> DataReceived;
    public event EventHandler<LinkStateEventArgs> LinkStateChanged;

    public bool IsOpen { get; private set; }
    public uint Errors { get; private set; }

    /// <summary>Open the link; a stream read past its timeout must throw TimeoutException.</summary>
    protected abstract Stream OpenLink();
    /// <summary>Close the link, so that a pending read ends.</summary>
    protected abstract void CloseLink();

    /// <summary>Open the link and start reading it; a link already open is left as it is.</summary>
    public void Start() {
      if (m_Thread != null) {
        return;
      }
      m_Stream = OpenLink();
      m_Quit = false;
      IsOpen = true;
      m_Thread = new Thread(Reader) {
        Name = GetType().Name + " Reader",
        IsBackground = true,
      };
      m_Thread.Start();
      OnLinkStateChanged(true);
    }

    public bool Write(string data) {
      try {
        var bytes = new byte[data.Length];
        for (int i = 0; i != data.Length; ++i) {
          bytes[i] = (byte)data[i];
        }
        m_Stream.Write(bytes, 0, bytes.Length);
        m_Stream.Flush();
        return true;
      } catch {
        Errors++;
        return false;
      }
    }

    /// <summary>Close the link and end its reading; a later Start opens it anew.</summary>
    public void Dispose() {
      m_Quit = true;
      try {
        CloseLink();
      } catch {
      }
      if (m_Thread != null) {
        m_Thread.Join();
      }
      m_Thread = null;
      m_Stream = null;
    }

    private void Reader() {
      var buffer = new byte[1024];
      try {
        while (!m_Quit) {
          int n;
          try {
            n = m_Stream.Read(buffer, 0, buffer.Length);
          } catch (TimeoutException) {
            continue;
          }
          if (n <= 0) {
            break;
          }
          var s = new StringBuilder(n);
          for (int i = 0; i != n; ++i) {
            s.Append((char)buffer[i]);
          }
          var handler = DataReceived;
          if (handler != null) {
            handler(this, new ReceivedDataEventArgs { Data = s.ToString() });
          }
        }
      } catch {
        // a closed or broken link ends the reading
      }
      IsOpen = false;
      OnLinkStateChanged(false);
    }

    private void OnLinkStateChanged(bool connected) {
      var handler = LinkStateChanged;
      if (handler != null) {
        handler(this, new LinkStateEventArgs { Connected = connected });
      }
    }
  }
}
