/*
 * Builds a small form that shows the error provider's two sources of errors. The Name box gets its
 * error from an explicit SetError call when it is validated. The City and Age boxes are bound to a
 * People table, and their errors are the column errors that CheckRow puts on the current row.
 * CheckRow runs once for each starting row and again on every ColumnChanged, so the errors follow
 * edits. The Next person button moves the table's current position, and clicking an error icon
 * writes the control's name and error into the status label.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.SuperTooltip.Example
{
    /// <summary>
    /// A form whose Name box gets its error from SetError, and whose City and Age boxes get
    /// theirs from the rows of a table.
    /// </summary>
    public class ExampleForm : Form
    {
        private TextBox _nameBox;
        private TextBox _cityBox;
        private TextBox _ageBox;
        private Label _status;
        private DataTable _people;
        private C1SuperErrorProvider _errorProvider;

        public ExampleForm()
        {
            Text = "C1SuperErrorProvider example";
            ClientSize = new Size(360, 200);

            _people = new DataTable("People");
            _people.Columns.Add("City");
            _people.Columns.Add("Age", typeof(int));
            _people.ColumnChanged += new DataColumnChangeEventHandler(OnPeople_ColumnChanged);
            _people.Rows.Add("Oslo", 34);
            _people.Rows.Add("", 12);
            _people.Rows.Add("Rome", 15);
            // Adding rows raises no ColumnChanged, so the starting rows are checked here: the
            // second row gets the City error, and the second and third rows get the Age error,
            // since 12 and 15 are both under 18.
            foreach (DataRow row in _people.Rows)
            {
                CheckRow(row);
            }

            _nameBox = AddBox("Name", 20);
            _nameBox.Validating += new CancelEventHandler(OnNameBox_Validating);
            _cityBox = AddBox("City", 50);
            _cityBox.DataBindings.Add("Text", _people, "City");
            _ageBox = AddBox("Age", 80);
            // Formatting is turned on for the int Age column so the box's text is converted to and
            // from the column's type.
            _ageBox.DataBindings.Add("Text", _people, "Age", true);

            Button next = new Button();
            next.Text = "Next person";
            next.Bounds = new Rectangle(90, 115, 120, 25);
            next.Click += new EventHandler(OnNext_Click);
            Controls.Add(next);

            _status = new Label();
            _status.Bounds = new Rectangle(10, 160, 340, 30);
            _status.Text = "Click an error icon to see its error here.";
            Controls.Add(_status);

            _errorProvider = new C1SuperErrorProvider();
            _errorProvider.ToolTip = new C1SuperTooltip();
            _errorProvider.ContainerControl = this;
            // With ContainerControl and DataSource both set, the City and Age boxes take the
            // column errors of the table's current row instead of errors given through SetError.
            _errorProvider.DataSource = _people;
            _errorProvider.IconClick += new IconClickEventHandler(OnErrorProvider_IconClick);
        }

        /// <summary>
        /// Each box's Name is its label text, which OnErrorProvider_IconClick later shows in the
        /// status label.
        /// </summary>
        private TextBox AddBox(string name, int top)
        {
            Label label = new Label();
            label.Text = name;
            label.Bounds = new Rectangle(10, top + 3, 70, 20);
            Controls.Add(label);
            TextBox box = new TextBox();
            box.Name = name;
            box.Bounds = new Rectangle(90, top, 200, 20);
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Gives a row its column errors: a City is required and an Age must be 18 or more.
        /// </summary>
        private static void CheckRow(DataRow row)
        {
            row.SetColumnError("City", row["City"].ToString().Length == 0 ? "City is required." : "");
            // The is-int test skips a DBNull Age, so an empty age gets no error. An age of 12
            // gives the message and 34 gives the empty string, which clears the column's error;
            // for City, a DBNull value also prints as empty and so counts as missing.
            row.SetColumnError("Age", row["Age"] is int && (int)row["Age"] < 18 ? "Must be 18 or older." : "");
        }

        private void OnPeople_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            CheckRow(e.Row);
        }

        private void OnNameBox_Validating(object sender, CancelEventArgs e)
        {
            // Any text clears the error with the empty string, and e.Cancel is left false, so
            // focus can still leave an empty box.
            _errorProvider.SetError(_nameBox, _nameBox.Text.Length == 0 ? "Name is required." : "");
        }

        private void OnNext_Click(object sender, EventArgs e)
        {
            BindingManagerBase people = BindingContext[_people];
            // The modulo wraps past the last row: with three rows, position 2 becomes (2 + 1) % 3
            // = 0.
            people.Position = (people.Position + 1) % people.Count;
        }

        private void OnErrorProvider_IconClick(object sender, IconClickEventArgs e)
        {
            // e.Control is the control beside the clicked icon, so the empty-city row shows "City:
            // City is required.".
            _status.Text = e.Control.Name + ": " + e.Error;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }
}
