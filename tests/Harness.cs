/*
 * Sets up a named pipe that stands in for the mouse and a log file, and passes their paths to the
 * stub user32 through environment variables before any test runs. Drive writes mouse lines into
 * the pipe and pumps messages until the log shows a hook entry for each event, then returns only
 * the new log lines. Pump and Xdotool serve tests that wait on the UI or drive the real X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace ClickNavigator.Tests
{
	/// <summary>
	/// stubs/user32 の代替のマウス (FIFO) とログを用意し、それを通してフックを動かします。
	/// </summary>
	[SetUpFixture]
	public class Harness
	{
		private static string input;
		private static string log;

		[SetUp]
		public void CreateDevice()
		{
			// The process id keeps parallel runs apart.
			string folder = Path.Combine(Path.GetTempPath(), "clicknavigator-tests-" + Process.GetCurrentProcess().Id);
			Directory.CreateDirectory(folder);
			input = Path.Combine(folder, "input");
			log = Path.Combine(folder, "log");
			Process.Start("mkfifo", input).WaitForExit();
			// Set before any form is made so the stub can find both paths.
			Environment.SetEnvironmentVariable("USER32_INPUT", input);
			Environment.SetEnvironmentVariable("USER32_LOG", log);
		}

		[TearDown]
		public void RemoveDevice()
		{
			Directory.Delete(Path.GetDirectoryName(input), true);
		}

		/// <summary>
		/// メッセージを処理しながら、done が true を返すまで (最長 10 秒) 待ちます。
		/// </summary>
		public static void Pump(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while(!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// マウスの操作を書き込み、全ての操作がフックを通るまで待って、その間のログを返します。
		/// </summary>
		public static string[] Drive(params string[] lines)
		{
			// The log's length before writing; only lines after this point belong to this call.
			long mark = File.Exists(log) ? new FileInfo(log).Length : 0;
			// Opening a FIFO for writing blocks until the reader has it open.
			using(StreamWriter writer = new StreamWriter(new FileStream(input, FileMode.Open, FileAccess.Write)))
				writer.Write(string.Join("\n", lines) + "\n");
			// Wait lines make no hook entry, so they are not counted.
			int events = Array.FindAll(lines, line => !line.StartsWith("wait ")).Length;
			string[] logged = new string[0];
			Pump(() => Array.FindAll(logged = readLog(mark), line => line.StartsWith("hook ")).Length >= events);
			return logged;
		}

		/// <summary>
		/// X の本物のマウスとキーボードを xdotool で操作します。
		/// </summary>
		public static Process Xdotool(string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		private static string[] readLog(long mark)
		{
			if(!File.Exists(log))
				return new string[0];
			using(FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Seek(mark, SeekOrigin.Begin);
				string text = new StreamReader(stream).ReadToEnd();
				// Cuts off any unfinished last line so a half-written entry is never returned.
				return text.Substring(0, text.LastIndexOf('\n') + 1).Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
			}
		}
	}
}
