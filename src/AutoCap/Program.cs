using System;
using System.Windows.Forms;

namespace NORMETO.AutoCap
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Profile folders are created before the main form is built.
			Platform.CreateProfileFolders();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
