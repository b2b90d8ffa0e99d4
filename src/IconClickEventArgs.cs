using System;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.SuperTooltip
{
    /// <summary>
    /// Represents the method that handles the IconClick and IconDoubleClick events.
    /// </summary>
    public delegate void IconClickEventHandler(object sender, IconClickEventArgs e);

    /// <summary>
    /// Provides data for the IconClick and IconDoubleClick events.
    /// </summary>
    public class IconClickEventArgs : EventArgs
    {
        private Control _control;
        private string _error;
        private MouseButtons _button;
        private int _clicks;
        private Point _location;

        /// <summary>
        /// Initializes a new instance of the IconClickEventArgs class.
        /// </summary>
        public IconClickEventArgs(Control control, string error, MouseButtons button, int clicks, Point location)
        {
            _control = control;
            _error = error;
            _button = button;
            _clicks = clicks;
            _location = location;
        }

        /// <summary>
        /// Gets the control whose error icon was clicked.
        /// </summary>
        public Control Control
        {
            get { return _control; }
        }

        /// <summary>
        /// Gets the error text of the control.
        /// </summary>
        public string Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Gets the mouse button that was pressed.
        /// </summary>
        public MouseButtons Button
        {
            get { return _button; }
        }

        /// <summary>
        /// Gets the number of times the mouse button was pressed.
        /// </summary>
        public int Clicks
        {
            get { return _clicks; }
        }

        /// <summary>
        /// Gets the point of the click, in screen coordinates.
        /// </summary>
        public Point Location
        {
            get { return _location; }
        }
    }
}
