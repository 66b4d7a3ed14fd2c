namespace DisplayGuard
{
	using System.ComponentModel;
	using System.Windows.Forms;

	public partial class FormMain
	{
		private IContainer components;
		// 1 ～ 4 のボタンを順番にいくつ押したか
		private int pushed;
		private Button button1;
		private Button button2;
		private Button button3;
		private Button button4;
		private Label labelHowToClose;
	}
}
