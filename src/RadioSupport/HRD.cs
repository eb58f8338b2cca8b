using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace NORMETO.RadioSupport {
  /// <summary>
  /// Fetch data from Ham Radio Deluxe.
  /// </summary>
  public class HRD : IDisposable {

    /// <summary>TCP client object.</summary>
    private TcpClient m_Client;
    /// <summary>Network stream to the service.</summary>
    private NetworkStream m_Stream;
    /// <summary>Buffer for input data.</summary>
    private byte[] m_InBuffer;
    /// <summary>Index of radio to query.</summary>
    private int m_RadioIndex;

    #region Canned queries
    /// <summary>Query the product name.</summary>
    private static byte[] ProductQuery = ConvertQueryString
      ("22 00 00 00 cd ab 34 12 34 12 cd ab 00 00 00 00 47 00 65 00 74 00 20 00 "
       + "49 00 44 00 00 00 00 00 00 00");
    /// <summary>Query the version.</summary>
    private static byte[] VersionQuery = ConvertQueryString
      ("2c 00 00 00 cd ab 34 12 34 12 cd ab 00 00 00 00 47 00 65 00 74 00 20 00 "
       + "56 00 65 00 72 00 73 00 69 00 6f 00 6e 00 00 00 00 00 00 00 ");

    /// <summary>Find out how many radios.</summary>
    private static byte[] RadioQuery = ConvertQueryString(
      "2a 00 00 00 cd ab 34 12 34 12 cd ab 00 00 00 00 47 00 65 00 74 00 20 00 "
      + "52 00 61 00 64 00 69 00 6f 00 73 00 00 00 00 00 00 00");
    /// <summary>Query the frequency of the active radio.</summary>
    private byte[] FrequencyQuery = ConvertQueryString(
      "38 00 00 00 cd ab 34 12 34 12 cd ab 00 00 00 00 5b 00 31 00 5d 00 20 00 "
      + "47 00 65 00 74 00 20 00 46 00 72 00 65 00 71 00 75 00 65 00 6e 00 63 00 "
      + "79 00 00 00 00 00 00 00");
    /// <summary>Start of the frequency query, before the radio index.</summary>
    private static byte[] FrequencyQueryHead = ConvertQueryString(
      "38 00 00 00 cd ab 34 12 34 12 cd ab 00 00 00 00 5b 00");
    /// <summary>End of the frequency query, after the radio index.</summary>
    private static byte[] FrequencyQueryTail = ConvertQueryString(
      "5d 00 20 00 47 00 65 00 74 00 20 00 46 00 72 00 65 00 71 00 75 00 65 00 "
      + "6e 00 63 00 79 00 00 00 00 00 00 00");
    #endregion

    /// <summary>
    /// Construct an HRD object.
    /// </summary>
    /// <remarks>
    /// Does not connect to server.
    /// </remarks>
    public HRD() {
      // Holds a usual response; ExecuteQuery grows it for a longer one.
      m_InBuffer = new byte[1024];
      // A negative index means the active radio is unknown, so the next Frequency read asks for
      // the radio list before querying.
      m_RadioIndex = -1;
    }

    /// <summary>
    /// Connect to the server.
    /// </summary>
    /// <param name="host">Host to connect to.</param>
    /// <param name="port">Port to connect to.</param>
    public void Open(string host, int port = 7809) {
      // A second Open would orphan the existing client, so reopening requires Close first.
      if (m_Stream != null)
        throw (new ApplicationException("Connection already open"));
      m_Client = new TcpClient(host, port);
      m_Stream = m_Client.GetStream();
    } // Open()

    /// <summary>
    /// Close the connection and clean up it's objects.
    /// </summary>
    public void Close() {
      try {
        // Each dispose is wrapped on its own so a failure, or a null field when never opened,
        // still lets the client close and the fields reset.
        m_Stream.Dispose();
      } catch {
        // Ignored
      }
      try {
        m_Client.Close();
      } catch {
        // Ignored
      }
      // Clearing the stream lets Open succeed again after Close.
      m_Stream = null;
      m_Client = null;
    }

    /// <summary>
    /// Alias for Close. Implements IDisposable.
    /// </summary>
    public void Dispose() {
      Close();
    }

    /// <summary>
    /// Convert a space-delimited hex string into a byte[] of its values.
    /// </summary>
    /// <param name="p">String to convert.</param>
    /// <returns>Converted byte[].</returns>
    private static byte[] ConvertQueryString(string p) {
      // Runs of spaces and a trailing space yield no empty entries, so "2c 00 " gives two bytes,
      // 0x2C and 0x00.
      string[] parts = p.Split(new string[] { " " },
        StringSplitOptions.RemoveEmptyEntries);
      var retval = new byte[parts.Length];
      int n = 0;
      foreach (var part in parts) {
        // Each token is parsed as base-16 and truncated to one byte, so a token above ff would
        // keep only its low byte.
        retval[n++] = (byte)Convert.ToInt32(part, 16);
      }
      return (retval);
    }

    /// <summary>
    /// Convert the response from the server to a string.
    /// </summary>
    /// <param name="data">Response data.</param>
    /// <returns>String from server.</returns>
    private string ConvertQueryToString(byte[] data) {
      var s = new StringBuilder();
      foreach (var b in data) {
        // Zero bytes are dropped, which turns a two-byte-per-character buffer into plain text when
        // the high bytes are zero.
        if (b == 0)
          continue;
        s.Append((char)b);
      }
      return (s.ToString());
    }

    /// <summary>
    /// Name of the product.
    /// </summary>
    public string Product { get { return (ExecuteQuery(ProductQuery)); } }
    /// <summary>
    /// Version of the product.
    /// </summary>
    public string Version { get { return (ExecuteQuery(VersionQuery)); } }
    /// <summary>
    /// Which radio is active.
    /// </summary>
    public string Radio {
      get {
        return (ExecuteQuery(RadioQuery));
      }
    }
    /// <summary>
    /// Frequency of the active radio.
    /// </summary>
    public int Frequency {
      get {
        // The radio index is resolved once and cached until a frequency reply fails to parse.
        if (m_RadioIndex < 0) {
          // haven't figured out which radio is active
          var radio = Radio;
          if (string.IsNullOrEmpty(radio))
            return (0);
          // The reply must have exactly one colon with a numeric index before it; anything else
          // reports zero without caching.
          var parts = radio.Split(':');
          if (parts.Length != 2)
            return (0);
          if (!int.TryParse(parts[0], out m_RadioIndex)) {
            m_RadioIndex = -1;
            return (0);
          }
          if (m_RadioIndex < 0)
            return (0);
          // The query template must be rebuilt whenever the cached index changes, or the old index
          // would still be sent.
          RebuildFrequencyQuery();
        }
        var frstr = ExecuteQuery(FrequencyQuery);
        int freq;
        if (!int.TryParse(frstr, out freq)) {
          // invalidate radio; it may have changed since last query
          m_RadioIndex = -1;
          return (0);
        }
        return (freq);
      }
    }
    /// <summary>
    /// Construct a frequency query around the radio index.
    /// </summary>
    private void RebuildFrequencyQuery() {
      // Without a known index the existing query is left as it is.
      if (m_RadioIndex < 0)
        return;
      var index = m_RadioIndex.ToString();
      // Each index digit takes two bytes, so index "12" adds four bytes between head and tail.
      FrequencyQuery = new byte[FrequencyQueryHead.Length
        + FrequencyQueryTail.Length + 2 * index.Length];
      FrequencyQueryHead.CopyTo(FrequencyQuery, 0);
      for (int n = 0; n != index.Length; ++n) {
        FrequencyQuery[FrequencyQueryHead.Length + 2 * n] = (byte)index[n];
        FrequencyQuery[FrequencyQueryHead.Length + 2 * n + 1] = 0;
      }
      FrequencyQueryTail.CopyTo(FrequencyQuery, FrequencyQueryHead.Length
        + 2 * index.Length);
      // Byte 0 carries the total packet length; Convert.ToByte throws if the query grows beyond
      // 255 bytes.
      FrequencyQuery[0] = Convert.ToByte(FrequencyQuery.Length);
    }

    /// <summary>
    /// Send a query, get a response.
    /// </summary>
    /// <param name="queryData">Query byte[] to send.</param>
    /// <returns>Response string.</returns>
    private string ExecuteQuery(byte[] queryData) {
      m_Stream.Write(queryData, 0, queryData.Length);
      m_Stream.Flush();
      // The reply starts with its total length, a 32-bit little-endian count that includes those
      // four bytes. Read may return part of the reply, so it is called until all of it is in; the
      // end of the stream leaves what came.
      int length = 4, inbytes = 0, got;
      while (inbytes < length && (got = m_Stream.Read(m_InBuffer, inbytes, length - inbytes)) > 0) {
        inbytes += got;
        if (inbytes == 4) {
          length = BitConverter.ToInt32(m_InBuffer, 0);
          if (length > m_InBuffer.Length)
            Array.Resize(ref m_InBuffer, length);
        }
      }
      var s = "";
      // Text starts at offset 16 and every second byte is taken as a character, keeping only the
      // low byte of each pair.
      for (int n = 16; n < inbytes; n += 2) {
        if (m_InBuffer[n] == 0)
          continue;
        s += (char)m_InBuffer[n];
      } // each output byte skipping nulls
      return (s);
    }
  } // HRD class
} // NORMETO.RadioSupport
