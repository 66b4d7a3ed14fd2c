/*
 * Starts the NUnit console runner on this test assembly with fixed options.
 */
using System;

namespace ClickNavigator.Tests
{
	/// <summary>
	/// ClickNavigator.exe と同じフォルダから、NUnit のコンソール ランナーでテストを実行します。
	/// </summary>
	public class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			string[] all = new string[args.Length + 4];
			all[0] = typeof(Program).Assembly.Location;
			// No shadow copy, so Application.ExecutablePath stays in the real folder.
			all[1] = "-noshadow";
			all[2] = "-domain=None";
			all[3] = "-noresult";
			args.CopyTo(all, 4);
			return NUnit.ConsoleRunner.Runner.Main(all);
		}
	}
}
