/*
 * These tests load the DisplayGuard executable from the Tools folder as an assembly, show its
 * FormMain, and check the two ways it closes: its four buttons pressed in order, or Escape sent
 * through xdotool.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace ClickNavigator.Tests
{
	/// <summary>
	/// Tools/DisplayGuard.exe の FormMain を表示し、ボタンとキーで閉じます。
	/// </summary>
	[TestFixture]
	public class DisplayGuardTests
	{
		private Form start()
		{
			// Assumes Tools/DisplayGuard.exe sits beside the test executable.
			Assembly guard = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Tools/DisplayGuard.exe"));
			Form form = (Form)Activator.CreateInstance(guard.GetType("DisplayGuard.FormMain"));
			form.Show();
			return form;
		}

		private void press(Form form, params string[] buttons)
		{
			foreach(string name in buttons)
				((Button)form.Controls[name]).PerformClick();
		}

		[Test]
		public void OneToFourInOrderCloses()
		{
			Form form = start();
			// A wrong order does not close the form, and the right sequence afterwards still does.
			press(form, "button1", "button3", "button2", "button4");
			Assert.IsFalse(form.IsDisposed);
			press(form, "button1", "button2", "button3", "button4");
			Assert.IsTrue(form.IsDisposed);
		}

		[Test]
		public void EscapeCloses()
		{
			Form form = start();
			// The window is focused by its handle and gets a real Escape key press.
			Harness.Xdotool("windowfocus --sync " + form.Handle + " key Escape").WaitForExit(10000);
			Harness.Pump(() => form.IsDisposed);
			Assert.IsTrue(form.IsDisposed);
		}
	}
}
