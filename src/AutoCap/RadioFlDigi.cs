using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Xml;

namespace NORMETO.AutoCap
{
	/// <summary>
	/// Polls fldigi's XML-RPC server on a background thread so Frequency can be read at any time;
	/// Frequency is 0 while no link is up.
	/// </summary>
	public class RadioFlDigi : IRadio, IReportsVersion, IDisposable
	{
		private const string FrequencyQuery = "<?xml version=\"1.0\"?><methodCall>"
			+ "<methodName>main.get_frequency</methodName><params></params></methodCall>";

		private Thread m_Thread;
		private string m_Host;
		private bool m_Quit;

		public decimal Frequency
		{
			get;
			private set;
		}

		public string VersionString
		{
			get { return "AutoCap Interface for fldigi XML-RPC"; }
		}

		public RadioFlDigi(string host)
		{
			m_Host = host;
			m_Quit = false;
			m_Thread = new Thread(WorkerThread);
			m_Thread.Name = "RadioFlDigi.Thread";
			m_Thread.Start();
		}

		public void Dispose()
		{
			m_Quit = true;
			m_Thread.Join();
			m_Thread = null;
		}

		private void WorkerThread()
		{
			string url = "http://" + m_Host + ":7362/RPC2";
			while (!m_Quit)
			{
				try
				{
					using (var client = new WebClient())
					{
						// fldigi runs beside the program, never behind a proxy.
						client.Proxy = null;
						client.Headers[HttpRequestHeader.ContentType] = "text/xml";
						var doc = new XmlDocument();
						doc.LoadXml(client.UploadString(url, FrequencyQuery));
						// The answer is a double in Hz: methodResponse/params/param/value/double.
						Frequency = decimal.Parse(doc.SelectSingleNode("//param/value").InnerText.Trim(),
							NumberStyles.Float, CultureInfo.InvariantCulture);
					}
					Thread.Sleep(500);
				}
				catch
				{
					Frequency = 0M;
					Thread.Sleep(1000);
				}
			}
			Frequency = 0M;
		}
	}
}
