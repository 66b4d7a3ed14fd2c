/*
 * Shows a borderless, maximized, topmost window with no control box, taskbar entry or title bar,
 * and a numbered button in each corner. Every button forwards its key presses to the same handler
 * as the form, so Esc closes the window whichever control has focus. The click handlers share the
 * pushed field as a step counter, and the window closes only after the buttons are clicked in the
 * order 1, 2, 3, 4.
 */
namespace DisplayGuard
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormMain : Form
    {
        public FormMain()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each button is anchored to its own corner, so when the 285 by 270 design size grows to
        /// full screen, the buttons move with those corners.
        /// </summary>
        private void InitializeComponent()
        {
            this.button4 = new Button();
            this.button3 = new Button();
            this.button2 = new Button();
            this.button1 = new Button();
            this.labelHowToClose = new Label();
            this.SuspendLayout();
            this.button4.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.button4.Font = new Font("Tahoma", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button4.Location = new Point(0, 240);
            this.button4.Name = "button4";
            this.button4.Size = new Size(30, 30);
            this.button4.TabIndex = 7;
            this.button4.Text = "4";
            this.button4.Click += new EventHandler(this.button4_Click);
            this.button4.KeyDown += new KeyEventHandler(this.FormMain_KeyDown);
            this.button3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.button3.Font = new Font("Tahoma", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button3.Location = new Point(255, 0);
            this.button3.Name = "button3";
            this.button3.Size = new Size(30, 30);
            this.button3.TabIndex = 6;
            this.button3.Text = "3";
            this.button3.Click += new EventHandler(this.button3_Click);
            this.button3.KeyDown += new KeyEventHandler(this.FormMain_KeyDown);
            this.button2.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.button2.Font = new Font("Tahoma", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button2.Location = new Point(255, 240);
            this.button2.Name = "button2";
            this.button2.Size = new Size(30, 30);
            this.button2.TabIndex = 5;
            this.button2.Text = "2";
            this.button2.Click += new EventHandler(this.button2_Click);
            this.button2.KeyDown += new KeyEventHandler(this.FormMain_KeyDown);
            this.button1.Font = new Font("Tahoma", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button1.Location = new Point(0, 0);
            this.button1.Name = "button1";
            this.button1.Size = new Size(30, 30);
            this.button1.TabIndex = 4;
            this.button1.Text = "1";
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button1.KeyDown += new KeyEventHandler(this.FormMain_KeyDown);
            this.labelHowToClose.Enabled = false;
            this.labelHowToClose.Location = new Point(61, 125);
            this.labelHowToClose.Name = "labelHowToClose";
            this.labelHowToClose.Size = new Size(170, 23);
            this.labelHowToClose.TabIndex = 8;
            this.labelHowToClose.Text = "ボタンを 1 ～ 4 まで順番に押すか、Esc キーを押すと終了します。";
            this.AutoScaleBaseSize = new Size(5, 12);
            this.ClientSize = new Size(285, 270);
            this.ControlBox = false;
            this.Controls.Add(this.labelHowToClose);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMain";
            this.ShowInTaskbar = false;
            this.Text = "画面の掃除";
            this.TopMost = true;
            this.WindowState = FormWindowState.Maximized;
            this.KeyDown += new KeyEventHandler(this.FormMain_KeyDown);
            this.Load += new EventHandler(this.FormMain_Load);
            this.ResumeLayout(false);
        }

        private static void Main()
        {
            Application.Run(new FormMain());
        }

        /// <summary>
        /// KeyData includes modifier keys, so Shift+Esc or Ctrl+Esc does not match and is ignored.
        /// </summary>
        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Escape)
            {
                this.Close();
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Button 1 always restarts the sequence, even mid-way.
            this.pushed = 1;
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Each button advances only from the step before it; any out-of-order press resets to
            // 0, so 1-3-2-4 never closes.
            if (this.pushed == 1)
            {
                this.pushed = 2;
            }
            else
            {
                this.pushed = 0;
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            if (this.pushed == 2)
            {
                this.pushed = 3;
            }
            else
            {
                this.pushed = 0;
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // Closing needs pushed to be 3, which only the full 1, 2, 3 run leaves behind.
            if (this.pushed == 3)
            {
                this.Close();
            }
            else
            {
                this.pushed = 0;
            }
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            // Centred here rather than in the designer because the form is maximized, so its final
            // size is only known once it loads.
            this.labelHowToClose.Left = (this.Width - this.labelHowToClose.Width) / 2;
            this.labelHowToClose.Top = (this.Height - this.labelHowToClose.Height) / 2;
            // A disabled label cannot take focus, so focus stays where it was and keys still reach
            // a KeyDown handler that closes on Esc.
            this.labelHowToClose.Focus();
        }
    }
}
