using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace C1.Win.SuperTooltip
{
    /// <summary>
    /// Represents the method that handles the Popup event of a C1SuperTooltip.
    /// </summary>
    public delegate void PopupEventHandler(object sender, PopupEventArgs e);

    /// <summary>
    /// Provides data for the Popup event of a C1SuperTooltip.
    /// </summary>
    public class PopupEventArgs : EventArgs
    {
        private Control _control;

        /// <summary>
        /// Initializes a new instance of the PopupEventArgs class.
        /// </summary>
        public PopupEventArgs(Control control)
        {
            _control = control;
        }

        /// <summary>
        /// Gets the control whose tooltip is about to show.
        /// </summary>
        public Control Control
        {
            get { return _control; }
        }
    }

    /// <summary>
    /// A component that shows a text in a tooltip when the mouse rests on a control.
    /// </summary>
    public class C1SuperTooltip : Component
    {
        private ToolTip _toolTip;

        /// <summary>
        /// Initializes a new instance of the C1SuperTooltip class.
        /// </summary>
        public C1SuperTooltip()
        {
            _toolTip = new ToolTip();
            // Error texts show whether or not the form is the active window.
            _toolTip.ShowAlways = true;
            _toolTip.Popup += new System.Windows.Forms.PopupEventHandler(OnToolTip_Popup);
        }

        /// <summary>
        /// Occurs before the tooltip of a control is shown.
        /// </summary>
        public event PopupEventHandler Popup;

        /// <summary>
        /// Associates a tooltip text with a control; a null or empty text removes the tooltip.
        /// </summary>
        public void SetToolTip(Control control, string text)
        {
            _toolTip.SetToolTip(control, string.IsNullOrEmpty(text) ? null : text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnToolTip_Popup(object sender, System.Windows.Forms.PopupEventArgs e)
        {
            if (Popup != null)
                Popup(this, new PopupEventArgs(e.AssociatedControl));
        }
    }
}
