using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms wants one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C1.Win.SuperTooltip.Tests
{
    /// <summary>
    /// A form, not yet shown, with a text box at (100, 50, 120, 20) and an error provider.
    /// </summary>
    public abstract class FormTest : IDisposable
    {
        protected readonly Form Form;
        protected readonly TextBox Box;
        protected readonly C1SuperErrorProvider Provider;

        protected FormTest()
        {
            Form = new Form();
            Form.StartPosition = FormStartPosition.Manual;
            Form.Bounds = new Rectangle(0, 0, 400, 300);
            Box = AddBox(50);
            Provider = new C1SuperErrorProvider();
        }

        public void Dispose()
        {
            Provider.Dispose();
            Form.Dispose();
        }

        protected void Show()
        {
            Form.Show();
            Pump(() => Box.Created);
        }

        /// <summary>
        /// Runs the message loop until the condition holds or five seconds have passed.
        /// </summary>
        protected static bool Pump(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>
        /// The error icon of a control, or null.
        /// </summary>
        protected Control Icon(Control control)
        {
            object info = typeof(C1SuperErrorProvider).GetMethod("FindControl", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(Control) }, null)
                .Invoke(Provider, new object[] { control });
            return info == null ? null : (Control)info.GetType().GetProperty("BlinkUI").GetValue(info);
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Whether the icon is drawn in its current blink phase.
        /// </summary>
        protected static bool Drawn(Control icon)
        {
            return (bool)Field(icon, "visible");
        }

        /// <summary>
        /// Calls a non-public method of the provider, as the designer or the blink timer does.
        /// </summary>
        protected object Call(string method, params object[] arguments)
        {
            return typeof(C1SuperErrorProvider).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Provider, arguments);
        }

        /// <summary>
        /// One tick of the provider's blink timer.
        /// </summary>
        protected void Tick()
        {
            Call("OnBlinkTimerTick", null, EventArgs.Empty);
        }

        protected bool Blinking
        {
            get
            {
                Timer timer = (Timer)Field(Provider, "_blinkTimer");
                return timer != null && timer.Enabled;
            }
        }

        /// <summary>
        /// Moves the real mouse pointer (on the X display) to a point of a control, or clicks.
        /// </summary>
        protected static void Mouse(string arguments)
        {
            using (Process process = Process.Start("xdotool", arguments))
            {
                process.WaitForExit();
            }
        }

        protected static void MoveTo(Control control)
        {
            Point point = control.PointToScreen(new Point(control.Width / 2, control.Height / 2));
            Mouse("mousemove " + point.X + " " + point.Y);
        }

        /// <summary>
        /// Moves the mouse pointer off the form.
        /// </summary>
        protected static void MoveAway()
        {
            Mouse("mousemove 500 20");
        }

        protected TextBox AddBox(int top)
        {
            TextBox box = new TextBox();
            box.Bounds = new Rectangle(100, top, 120, 20);
            Form.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The tooltip text of a control.
        /// </summary>
        protected static string TipText(C1SuperTooltip tooltip, Control control)
        {
            return ((ToolTip)Field(tooltip, "_toolTip")).GetToolTip(control);
        }

        /// <summary>
        /// Ann has a name error; the second, empty, row has errors in both columns.
        /// </summary>
        protected static DataTable People()
        {
            DataTable table = new DataTable("People");
            table.Columns.Add("Name");
            table.Columns.Add("City");
            table.Rows.Add("Ann", "Oslo").SetColumnError("Name", "Too short");
            DataRow empty = table.Rows.Add("", "");
            empty.SetColumnError("Name", "Required");
            empty.SetColumnError("City", "Unknown");
            return table;
        }
    }
}
