/*
 * These tests start the ClickNavigator main form with no settings file, or with one written first,
 * and check its behaviour through its private controls and through the mouse log that Harness
 * gathers. Each test sets controls by reflection, feeds mouse lines to the stub device, and
 * compares which hook events were cancelled or passed and which events were injected. The settings
 * file is deleted before and after every test, so each one starts from defaults unless it writes
 * its own. The last tests cover tray menus, the exception finder, and launching the DisplayGuard
 * tool as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace ClickNavigator.Tests
{
	/// <summary>
	/// FormMain を表示して FormMain_Load で本物の MouseHook を入れ、代替のマウスで動かします。
	/// </summary>
	[TestFixture]
	public class ClickNavigatorTests
	{
		/// <summary>
		/// The settings file sits beside the running executable with an .ini extension, and the
		/// form reads and writes it there.
		/// </summary>
		private string ini = Path.ChangeExtension(Application.ExecutablePath, ".ini");
		private FormMain form;

		[SetUp]
		public void DeleteIni()
		{
			// File.Delete does not throw when the file is absent, so this also works on a clean
			// start.
			File.Delete(ini);
		}

		[TearDown]
		public void CloseForm()
		{
			// Closing the form is what writes the ini, so the file is deleted only after Close.
			if(form != null)
				form.Close();
			form = null;
			File.Delete(ini);
		}

		private void start()
		{
			form = new FormMain();
			form.Show();
		}

		private T field<T>(string name)
		{
			// Reads a private instance field of FormMain by name; a misspelt name makes GetField
			// return null, and the call then throws NullReferenceException.
			return (T)typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private void popup()
		{
			// Calls the protected OnPopup so the tray menu's Popup handlers run as they would on a
			// real right click, which updates the check marks.
			typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(field<ContextMenu>("contextMenuTaskpanel"), new object[] {EventArgs.Empty});
		}

		private void assertSettings(bool longTap, decimal freeze, decimal antiShake, bool wheelStroke, decimal wheelValue, bool escapeDrag, bool clickPlusPlus)
		{
			Assert.AreEqual(longTap, field<CheckBox>("checkBoxLongtapLDown").Checked);
			Assert.AreEqual(freeze, field<NumericUpDown>("numericUpDownFreeze").Value);
			Assert.AreEqual(antiShake, field<NumericUpDown>("numericUpDownAntiShake").Value);
			Assert.AreEqual(wheelStroke, field<CheckBox>("checkBoxWheelStroke").Checked);
			Assert.AreEqual(wheelValue, field<NumericUpDown>("numericUpDownWheelValue").Value);
			Assert.AreEqual(escapeDrag, field<CheckBox>("checkBoxEscapeDrag").Checked);
			Assert.AreEqual(clickPlusPlus, field<CheckBox>("checkBoxIntelliClick").Checked);
		}

		[Test]
		public void StartAppliesIniAndListsTools()
		{
			// Entries under the section header: Exception holds several entries split on '|', and
			// WheelValue is negative here.
			File.WriteAllText(ini, "[ClickNavigator]\nLongTapConvert=False\nFreeze=2.5\nAntiShake=8\nWheelStroke=True\nWheelValue=-6\nEscapeDrag=True\nClickPlusPlus=True\nException=Foo|Bar");
			start();
			// With a settings file present, the form starts hidden.
			Assert.IsFalse(form.Visible);
			assertSettings(false, 2.5m, 8m, true, -6m, true, true);
			CollectionAssert.AreEqual(new string[] {"Foo", "Bar"}, field<ListBox>("listBoxExceptions").Items);
			Assert.AreEqual("DisplayGuard", field<MenuItem>("menuItemTool").MenuItems[0].Text);
			Assert.AreEqual("DisplayGuard", field<ContextMenu>("contextMenuTools").MenuItems[0].Text);
		}

		[Test]
		public void LongTapBecomesRightClickAndShortTapLeftClick()
		{
			start();
			field<NumericUpDown>("numericUpDownFreeze").Value = 0.25m;
			// Freeze is 0.25 s and the wait is 600 ms, so the held press becomes a long tap: the
			// real down and up are cancelled and a right down and up are injected at the same
			// point.
			CollectionAssert.AreEqual(new string[] {"hook ldown 100 100 cancelled", "inject rdown 100 100", "inject rup 100 100", "hook lup 100 100 cancelled"},
				Harness.Drive("ldown 100 100", "wait 600", "lup 100 100"));
			// A short tap: the down is held back and injected on release, and the real up then
			// passes.
			CollectionAssert.AreEqual(new string[] {"hook ldown 120 120 cancelled", "inject ldown 120 120", "hook lup 120 120 passed"},
				Harness.Drive("ldown 120 120", "lup 120 120"));
		}

		[Test]
		public void MoveWithinAntiShakeKeepsLongTapAndFartherStartsDrag()
		{
			start();
			field<NumericUpDown>("numericUpDownFreeze").Value = 0.25m;
			// Moving by (4, 3) stays inside the default anti-shake distance of 5, so the long tap
			// still fires, at the latest pointer position.
			CollectionAssert.AreEqual(new string[] {"hook ldown 100 100 cancelled", "hook move 104 103 passed", "inject rdown 104 103", "inject rup 104 103", "hook lup 104 103 cancelled"},
				Harness.Drive("ldown 100 100", "move 104 103", "wait 600", "lup 104 103"));
			// A 10-pixel move is beyond anti-shake, so the held down is injected at the new point
			// before the move passes, and the drag goes on normally.
			CollectionAssert.AreEqual(new string[] {"hook ldown 200 200 cancelled", "inject ldown 210 200", "hook move 210 200 passed", "hook lup 210 200 passed"},
				Harness.Drive("ldown 200 200", "move 210 200", "lup 210 200"));
		}

		[Test]
		public void CircleTurnsWheelEachWay()
		{
			start();
			field<CheckBox>("checkBoxWheelStroke").Checked = true;
			// The pointer goes down, right, up and left back to its start; closing the loop
			// injects one wheel step of -120 at 400,400, just before the last move passes.
			CollectionAssert.AreEqual(new string[] {"hook move 400 400 passed", "hook move 400 450 passed", "hook move 450 450 passed", "hook move 450 400 passed", "inject wheel 400 400 -120", "hook move 400 400 passed"},
				Harness.Drive("move 400 400", "move 400 450", "move 450 450", "move 450 400", "move 400 400"));
			// クリックで方向の履歴を切ってから、ドラッグのキャンセルを有効にして逆に回す
			Harness.Drive("ldown 400 400", "lup 400 400");
			// The next loop runs the other way and gives +120; with escape drag on, a left up is
			// injected before the wheel.
			field<CheckBox>("checkBoxEscapeDrag").Checked = true;
			CollectionAssert.AreEqual(new string[] {"hook move 400 450 passed", "hook move 350 450 passed", "hook move 350 400 passed", "inject lup 400 400", "inject wheel 400 400 120", "hook move 400 400 passed"},
				Harness.Drive("move 400 450", "move 350 450", "move 350 400", "move 400 400"));
		}

		[Test]
		public void WheelValueSkipsZero()
		{
			start();
			NumericUpDown wheel = field<NumericUpDown>("numericUpDownWheelValue");
			// Setting 0 from 1 gives -1, and setting 0 from -1 gives 1, so the value steps past
			// zero in the direction it was moving.
			wheel.Value = 1;
			wheel.Value = 0;
			Assert.AreEqual(-1m, wheel.Value);
			wheel.Value = 0;
			Assert.AreEqual(1m, wheel.Value);
		}

		[Test]
		public void ClickPlusPlusOnlyMovesOnFarPress()
		{
			start();
			field<CheckBox>("checkBoxIntelliClick").Checked = true;
			// With click++ on, the first press at 300,300 is swallowed whole, down and up.
			CollectionAssert.AreEqual(new string[] {"hook ldown 300 300 cancelled", "hook lup 300 300 cancelled"},
				Harness.Drive("ldown 300 300", "lup 300 300"));
			// A press within a few pixels of that point is then handled as a normal short tap.
			CollectionAssert.AreEqual(new string[] {"hook ldown 302 301 cancelled", "inject ldown 302 301", "hook lup 302 301 passed"},
				Harness.Drive("ldown 302 301", "lup 302 301"));
			// 長タップが無効なら、近くを押すとそのまま通る
			field<CheckBox>("checkBoxLongtapLDown").Checked = false;
			// 500,500 is far from the last press, so it is swallowed again even with long tap off.
			CollectionAssert.AreEqual(new string[] {"hook ldown 500 500 cancelled", "hook lup 500 500 cancelled"},
				Harness.Drive("ldown 500 500", "lup 500 500"));
			// With long tap off, the nearby press is no longer held back, and both events pass
			// unchanged.
			CollectionAssert.AreEqual(new string[] {"hook ldown 501 502 passed", "hook lup 501 502 passed"},
				Harness.Drive("ldown 501 502", "lup 501 502"));
		}

		[Test]
		public void AntiShakeControlsMirrorEachOther()
		{
			start();
			NumericUpDown antiShake = field<NumericUpDown>("numericUpDownAntiShake");
			NumericUpDown noClickDistance = field<NumericUpDown>("numericUpDownNoClickDistance");
			// Each of the two controls copies its value into the other.
			noClickDistance.Value = 9;
			Assert.AreEqual(9m, antiShake.Value);
			antiShake.Value = 7;
			Assert.AreEqual(7m, noClickDistance.Value);
		}

		[Test]
		public void ExceptionAddedByFinderPassesUntilDeleted()
		{
			// xlogo gives a real X window of class XLogo covering 0,0 to 100,100.
			Process xlogo = Process.Start("xlogo", "-geometry 100x100+0+0");
			try
			{
				// --sync blocks until the window is visible, with the wait capped at 10 s.
				Harness.Xdotool("search --sync --onlyvisible --class XLogo").WaitForExit(10000);
				start();
				field<NumericUpDown>("numericUpDownFreeze").Value = 0.25m;
				field<MenuItem>("menuItemShowSetting").PerformClick();
				field<TabControl>("tabControlMain").SelectedTab = field<TabPage>("tabPageException");
				// FormFinderMask が出たら、xlogo の上をクリックする
				Timer click = new Timer();
				click.Interval = 500;
				click.Tick += delegate
				{
					foreach(Form open in Application.OpenForms)
						if(open is FormFinderMask && open.Visible)
						{
							click.Stop();
							Harness.Xdotool("mousemove 50 50 click 1");
						}
				};
				click.Start();
				field<Button>("buttonAddException").PerformClick();
				click.Dispose();
				ListBox exceptions = field<ListBox>("listBoxExceptions");
				CollectionAssert.AreEqual(new string[] {"XLogo"}, exceptions.Items);
				// Once XLogo is an exception, even a long press over its window passes untouched.
				CollectionAssert.AreEqual(new string[] {"hook ldown 50 50 passed", "hook lup 50 50 passed"},
					Harness.Drive("ldown 50 50", "wait 600", "lup 50 50"));
				Button delete = field<Button>("buttonDeleteException");
				// Delete is enabled only while an entry is selected.
				Assert.IsFalse(delete.Enabled);
				exceptions.SelectedIndex = 0;
				Assert.IsTrue(delete.Enabled);
				delete.PerformClick();
				Assert.AreEqual(0, exceptions.Items.Count);
				// With the exception removed, the same point gets the usual short-tap handling
				// again.
				CollectionAssert.AreEqual(new string[] {"hook ldown 50 50 cancelled", "inject ldown 50 50", "hook lup 50 50 passed"},
					Harness.Drive("ldown 50 50", "lup 50 50"));
			}
			finally
			{
				// Killed in finally so a failed assertion does not leave xlogo running.
				xlogo.Kill();
			}
		}

		[Test]
		public void ClosingSavesSettingsThatNextStartLoads()
		{
			start();
			field<CheckBox>("checkBoxLongtapLDown").Checked = false;
			field<NumericUpDown>("numericUpDownFreeze").Value = 3.5m;
			field<NumericUpDown>("numericUpDownAntiShake").Value = 7;
			field<CheckBox>("checkBoxWheelStroke").Checked = true;
			field<NumericUpDown>("numericUpDownWheelValue").Value = -2;
			field<CheckBox>("checkBoxEscapeDrag").Checked = true;
			field<CheckBox>("checkBoxIntelliClick").Checked = true;
			field<ListBox>("listBoxExceptions").Items.AddRange(new string[] {"XLogo", "Foo"});
			// Closing writes the ini; the second start must read every value back, including the
			// exception list.
			form.Close();
			Assert.IsTrue(File.Exists(ini));
			start();
			assertSettings(false, 3.5m, 7m, true, -2m, true, true);
			CollectionAssert.AreEqual(new string[] {"XLogo", "Foo"}, field<ListBox>("listBoxExceptions").Items);
		}

		[Test]
		public void IniValueThatDoesNotParseFallsBackToDefault()
		{
			// 各キーの後の行が読めない値なので、初期値に戻る。IntelliClick も読まれる。
			File.WriteAllText(ini, "LongTapConvert=False\nLongTapConvert=no\nFreeze=2.5\nFreeze=abc\nAntiShake=8\nAntiShake=x\nWheelStroke=True\nWheelStroke=1\nWheelValue=-6\nWheelValue=1.5\nEscapeDrag=True\nEscapeDrag=0\nIntelliClick=True\n");
			start();
			// So the defaults are: long tap on, freeze 1, anti-shake 5, wheel stroke off and wheel
			// value 4.
			assertSettings(true, 1m, 5m, false, 4m, false, true);
		}

		[Test]
		public void ToolMenusStartDisplayGuard()
		{
			start();
			// Both tool menus are checked: the main menu's Tool item and the tray's tools submenu.
			foreach(MenuItem item in new MenuItem[] {field<MenuItem>("menuItemTool").MenuItems[0], field<ContextMenu>("contextMenuTools").MenuItems[0]})
			{
				item.PerformClick();
				Process guard = null;
				// Pumps messages for up to 10 s until a DisplayGuard process shows up.
				Harness.Pump(() => (guard = displayGuard()) != null);
				// The menu's parent is named in the message so a failure shows which menu failed.
				Assert.IsNotNull(guard, item.Parent.ToString());
				// The process is killed and waited for so the next loop pass cannot find the same
				// one.
				guard.Kill();
				guard.WaitForExit();
			}
		}

		/// <summary>
		/// Scans /proc for numeric folders and matches each process's command line against the
		/// tool's path. A process that exits mid-scan, or whose cmdline cannot be read, throws and
		/// is skipped.
		/// </summary>
		private static Process displayGuard()
		{
			foreach(string folder in Directory.GetDirectories("/proc"))
			{
				int id;
				if(int.TryParse(Path.GetFileName(folder), out id))
				{
					try
					{
						if(File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("Tools/DisplayGuard.exe"))
							return Process.GetProcessById(id);
					}
					catch(Exception)
					{
					}
				}
			}
			return null;
		}

		[Test]
		public void TrayMenuTogglesFollowCheckBoxesAndOkHides()
		{
			start();
			// Default state: the form is hidden, long tap is on, and wheel stroke and click++ are
			// off.
			popup();
			Assert.IsFalse(field<MenuItem>("menuItemShowSetting").Checked);
			Assert.IsTrue(field<MenuItem>("menuItemLongTapLDown").Checked);
			Assert.IsFalse(field<MenuItem>("menuItemWheelStroke").Checked);
			Assert.IsFalse(field<MenuItem>("menuItemIntelliClick").Checked);
			// Each menu click flips the matching check box.
			field<MenuItem>("menuItemLongTapLDown").PerformClick();
			field<MenuItem>("menuItemWheelStroke").PerformClick();
			field<MenuItem>("menuItemIntelliClick").PerformClick();
			Assert.IsFalse(field<CheckBox>("checkBoxLongtapLDown").Checked);
			Assert.IsTrue(field<CheckBox>("checkBoxWheelStroke").Checked);
			Assert.IsTrue(field<CheckBox>("checkBoxIntelliClick").Checked);
			field<MenuItem>("menuItemShowSetting").PerformClick();
			Assert.IsTrue(form.Visible);
			// A second popup shows that the check marks follow the check boxes and the form's
			// visibility.
			popup();
			Assert.IsTrue(field<MenuItem>("menuItemShowSetting").Checked);
			Assert.IsFalse(field<MenuItem>("menuItemLongTapLDown").Checked);
			Assert.IsTrue(field<MenuItem>("menuItemWheelStroke").Checked);
			Assert.IsTrue(field<MenuItem>("menuItemIntelliClick").Checked);
			// Close hides the form without ending it.
			field<Button>("buttonClose").PerformClick();
			Assert.IsFalse(form.Visible);
		}
	}
}
