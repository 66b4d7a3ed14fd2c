/*
 * Installs a global low-level mouse hook when constructed and wraps each hooked message in a
 * MouseHookedEventArgs for one handler. The handler always runs on the thread that created the
 * hook. When the callback arrives on another thread, it is marshalled through the
 * SynchronizationContext captured in the constructor. If the handler sets Cancel, the hook returns
 * nonzero and the input is swallowed; otherwise it goes on to the next hook. The hook is released
 * in the finalizer.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;

namespace ClickNavigator
{
	/// <summary>
	/// フックしたマウスのメッセージです。値はウィンドウ メッセージのものです。
	/// </summary>
	public enum MouseMessage
	{
		/// <summary>
		/// These match the wParam codes the hook receives and are cast directly, so other messages,
		/// such as right-button ones, become unnamed enum values.
		/// </summary>
		Move = 0x200,
		LDown = 0x201,
		LUp = 0x202
	}

	/// <summary>
	/// フックしたマウスの操作を表します。Cancel を true にすると、その操作は捨てられます。
	/// </summary>
	public class MouseHookedEventArgs: EventArgs
	{
		private MouseMessage message;
		private Point point;
		private bool cancel = false;

		public MouseHookedEventArgs(MouseMessage message, Point point)
		{
			this.message = message;
			this.point = point;
		}

		public MouseMessage Message
		{
			get { return this.message; }
		}

		public Point Point
		{
			get { return this.point; }
		}

		public bool Cancel
		{
			get { return this.cancel; }
			set { this.cancel = value; }
		}
	}

	public delegate void MouseHookedEventHandler(object sender, MouseHookedEventArgs e);

	/// <summary>
	/// 低レベル マウス フック (WH_MOUSE_LL) で、全てのマウス操作をハンドラに渡します。
	/// </summary>
	public class MouseHook
	{
		private delegate IntPtr HookProcedure(int code, IntPtr message, IntPtr state);

		[DllImport( "user32.dll" )]
		private static extern IntPtr SetWindowsHookEx(int idHook, HookProcedure procedure, IntPtr hMod, int threadId);

		[DllImport( "user32.dll" )]
		private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr state);

		[DllImport( "user32.dll" )]
		private static extern bool UnhookWindowsHookEx(IntPtr hook);

		private const int WH_MOUSE_LL = 14;
		private IntPtr hook;
		// フックが生きている間、デリゲートが回収されないようにここで持ち続ける
		private HookProcedure procedure;
		private MouseHookedEventHandler handler;
		private Thread thread;
		private SynchronizationContext context;

		public MouseHook(MouseHookedEventHandler handler)
		{
			this.handler = handler;
			// Compared in hookProcedure to decide between a direct call and marshalling.
			this.thread = Thread.CurrentThread;
			this.context = SynchronizationContext.Current;
			this.procedure = new HookProcedure(this.hookProcedure);
			// Thread id 0 with this module's instance makes the hook global to the desktop rather
			// than limited to one thread.
			this.hook = SetWindowsHookEx(WH_MOUSE_LL, this.procedure, Marshal.GetHINSTANCE(typeof(MouseHook).Module), 0);
		}

		~MouseHook()
		{
			UnhookWindowsHookEx(this.hook);
		}

		private IntPtr hookProcedure(int code, IntPtr message, IntPtr state)
		{
			// MSLLHOOKSTRUCT は画面上の位置から始まる
			Point point = (Point)Marshal.PtrToStructure(state, typeof(Point));
			// The message argument carries the message code, which becomes the enum value.
			MouseHookedEventArgs e = new MouseHookedEventArgs((MouseMessage)message.ToInt32(), point);
			// ハンドラはフォームのタイマーを操作するので、フックを作ったスレッドで呼び出す
			if(Thread.CurrentThread == this.thread)
				this.handler(this, e);
			else
				this.context.Send(new SendOrPostCallback(this.raise), e);
			// A nonzero return stops the system from delivering this mouse input.
			if(e.Cancel)
				return new IntPtr(1);
			return CallNextHookEx(this.hook, code, message, state);
		}

		private void raise(object e)
		{
			this.handler(this, (MouseHookedEventArgs)e);
		}
	}
}
