/*
 * Polls an HRD connection at the given host on port 7809 from a background thread, refreshing
 * Frequency every 500 ms. After any failure it waits one second, sets Frequency to 0 and
 * reconnects. Dispose stops the loop.
 */
using System;
using System.Linq;
using System.Threading;

using NORMETO.RadioSupport;

namespace NORMETO.AutoCap
{
	public class RadioHRD : IRadio, IReportsVersion, IDisposable
	{
		private HRD m_Radio;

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
			get { return "AutoCap Interface for HRD 5.0"; }
		}

		public RadioHRD(string host)
		{
			m_Host = host;
			m_Quit = false;
			m_Thread = new Thread(WorkerThread);
			m_Thread.Name = "RadioHRD.Thread";
			m_Thread.Start();
		}

		public void Dispose()
		{
			m_Quit = true;
			// The join can wait out the current 500 ms or 1000 ms sleep before the thread sees the
			// flag.
			m_Thread.Join();
			try
			{
				// Any exception from disposing the connection is ignored.
				m_Radio.Dispose();
			}
			catch
			{
			}
			m_Radio = null;
			m_Thread = null;
		}

		private void WorkerThread()
		{
			while (!m_Quit)
			{
				try
				{
					if (m_Radio != null)
					{
						// The previous connection is disposed before each reconnect attempt.
						m_Radio.Dispose();
					}
					m_Radio = new HRD();
					m_Radio.Open(m_Host, 7809);
					string product = m_Radio.Product;
					string version = m_Radio.Version;
					string radio = m_Radio.Radio;
					while (!m_Quit)
					{
						Frequency = m_Radio.Frequency;
						Thread.Sleep(500);
					}
				}
				catch
				{
					Thread.Sleep(1000);
					Frequency = 0M;
				}
			}
			Frequency = 0M;
		}
	}
}
