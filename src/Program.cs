/*
 * Starts a Windows Forms message loop with no main form after creating an EyePopper, so the loop
 * runs until Application.Exit or ExitThread.
 */
using System;
using System.Windows.Forms;

namespace EvdeLix
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			EyePopper apploop = new EyePopper();
			Application.Run();
		}
	}
}
