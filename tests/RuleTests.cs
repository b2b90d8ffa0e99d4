/*
 * Tests the rules behind the provider's features: blink styles, a zero rate, antiphased blinking,
 * argument checks, icon placement, per-control error storage, and how data-bound errors are
 * gathered, joined and refreshed. Blink tests call the timer's tick handler directly through Tick,
 * so each phase can be inspected without waiting. Each test starts from FormTest's fresh form and
 * provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace C1.Win.SuperTooltip.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: blinking, placing, the control list and data binding.
    /// </summary>
    public class RuleTests : FormTest
    {
        [Fact]
        public void AlwaysBlinkTogglesUntilTheStyleChanges()
        {
            Show();
            Provider.BlinkStyle = ErrorBlinkStyle.AlwaysBlink;
            Provider.SetError(Box, "Bad");
            Control icon = Icon(Box);
            bool previous = Drawn(icon);
            // Fifteen ticks, three times the default BlinkCount of 5, would end any counted run. A
            // timer still running afterwards shows that AlwaysBlink does not stop on its own.
            for (int i = 0; i < 3 * Provider.BlinkCount; i++)
            {
                Tick();
                Assert.NotEqual(previous, Drawn(icon));
                previous = Drawn(icon);
            }
            Assert.True(Blinking);

            // Changing the style stops the timer and leaves the icon drawn, whatever phase it was
            // in.
            Provider.BlinkStyle = ErrorBlinkStyle.BlinkIfDifferentError;
            Assert.False(Blinking);
            Assert.True(Drawn(icon));
        }

        [Fact]
        public void NeverBlinkAndRateZeroNeverBlink()
        {
            Show();
            Provider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            Provider.SetError(Box, "Bad");
            Assert.False(Blinking);

            Provider.BlinkStyle = ErrorBlinkStyle.BlinkIfDifferentError;
            // A zero rate forces the style to NeverBlink, and later style changes are held there
            // while the rate stays zero.
            Provider.BlinkRate = 0;
            Assert.Equal(ErrorBlinkStyle.NeverBlink, Provider.BlinkStyle);
            Provider.SetError(Box, "Worse");
            Assert.False(Blinking);
            // The new text would blink under the earlier style, but here the icon shows steadily.
            Assert.True(Drawn(Icon(Box)));

            Provider.BlinkStyle = ErrorBlinkStyle.AlwaysBlink;
            Assert.Equal(ErrorBlinkStyle.NeverBlink, Provider.BlinkStyle);
            Assert.False(Blinking);
        }

        [Fact]
        public void AntiphasedIconsBlinkInOppositePhaseAsOftenAsEachOther()
        {
            Show();
            TextBox other = AddBox(100);
            // With BlinkCount 2, over four ticks each icon is hidden twice, always in the opposite
            // phase to the other.
            Provider.BlinkCount = 2;
            Provider.SetError(Box, "A");
            Provider.SetError(other, "B");
            Control first = Icon(Box), second = Icon(other);
            int firstHidden = 0, secondHidden = 0;
            for (int i = 0; i < 4; i++)
            {
                Tick();
                Assert.NotEqual(Drawn(first), Drawn(second));
                firstHidden += Drawn(first) ? 0 : 1;
                secondHidden += Drawn(second) ? 0 : 1;
            }
            // The fifth tick ends the run and leaves both icons drawn.
            Tick();
            Assert.Equal(2, firstHidden);
            Assert.Equal(2, secondHidden);
            Assert.False(Blinking);
            Assert.True(Drawn(first) && Drawn(second));

            // With Antiphased off, the two icons share a phase after one tick.
            Provider.Antiphased = false;
            Provider.SetError(Box, "C");
            Provider.SetError(other, "D");
            Tick();
            Assert.Equal(Drawn(first), Drawn(second));
        }

        [Fact]
        public void BadBlinkCountAndRateAreRefused()
        {
            // Each refused value names its property in ParamName, and its message starts with the
            // DesignStrings.Errors text. The defaults of 5 blinks and 250 ms stay unchanged.
            ArgumentOutOfRangeException count = Assert.Throws<ArgumentOutOfRangeException>(() => Provider.BlinkCount = 0);
            Assert.Equal("BlinkCount", count.ParamName);
            Assert.StartsWith("BlinkCount must be greater than zero.", count.Message);
            ArgumentOutOfRangeException rate = Assert.Throws<ArgumentOutOfRangeException>(() => Provider.BlinkRate = -1);
            Assert.Equal("BlinkRate", rate.ParamName);
            Assert.StartsWith("BlinkRate must be zero or greater.", rate.Message);
            Assert.Equal(5, Provider.BlinkCount);
            Assert.Equal(250, Provider.BlinkRate);
        }

        [Fact]
        public void EachAlignmentPlacesTheIconOnItsSideAndFollowsTheControl()
        {
            Show();
            Provider.SetError(Box, "Bad");
            // With zero padding, top corners align with the box's top at y 50 and bottom corners
            // at 70 - 16 = 54. Left corners sit at x 100 - 16 = 84, and right corners at the box's
            // right edge, 220.
            Dictionary<ErrorIconAlignment, Point> corners = new Dictionary<ErrorIconAlignment, Point>();
            corners[ErrorIconAlignment.TopLeft] = new Point(84, 50);
            corners[ErrorIconAlignment.BottomLeft] = new Point(84, 54);
            corners[ErrorIconAlignment.TopRight] = new Point(220, 50);
            corners[ErrorIconAlignment.BottomRight] = new Point(220, 54);
            foreach (KeyValuePair<ErrorIconAlignment, Point> corner in corners)
            {
                Provider.SetIconAlignment(Box, corner.Key);
                Assert.Equal(new Rectangle(corner.Value, new Size(16, 16)), Icon(Box).Bounds);
            }

            // The expected 130 and 104 are 10 + 120 and 100 + 20 - 16: the bottom-right place at
            // the box's new location.
            Box.Location = new Point(10, 100);
            Assert.Equal(new Rectangle(130, 104, 16, 16), Icon(Box).Bounds);
        }

        /// <summary>
        /// Every SameHashBox gives the same hash, 7, so lookups by hash collide, yet each box must
        /// still keep its own error.
        /// </summary>
        private class SameHashBox : TextBox
        {
            public override int GetHashCode()
            {
                return 7;
            }
        }

        [Fact]
        public void EveryControlKeepsItsOwnErrorWhateverItsHash()
        {
            List<Control> controls = new List<Control>();
            for (int i = 0; i < 12; i++)
            {
                // Boxes 0, 3, 6 and 9 share the hash.
                controls.Add(i % 3 == 0 ? new SameHashBox() : new TextBox());
                Provider.SetError(controls[i], "Error " + i);
            }
            for (int i = 0; i < controls.Count; i++)
            {
                Assert.Equal("Error " + i, Provider.GetError(controls[i]));
            }

            // Disposing boxes 3 and 4 drops only their errors. Colliding boxes 0 and 6 and plain
            // box 5 keep theirs.
            controls[3].Dispose();
            controls[4].Dispose();
            Assert.Equal("", Provider.GetError(controls[3]));
            Assert.Equal("Error 0", Provider.GetError(controls[0]));
            Assert.Equal("Error 6", Provider.GetError(controls[6]));
            Assert.Equal("Error 5", Provider.GetError(controls[5]));
        }

        [Fact]
        public void FieldErrorsOfOneControlAreJoinedByCrLf()
        {
            DataTable table = People();
            // Two bindings on one control, to Name and to City, make the control's error the
            // errors of both columns.
            Box.DataBindings.Add("Text", table, "Name");
            Box.DataBindings.Add("Tag", table, "City");
            Provider.ContainerControl = Form;
            // BindToDataAndErrors sets source and member in one call; the member here is empty.
            Provider.BindToDataAndErrors(table, "");
            Assert.Equal("Too short", Provider.GetError(Box));

            Form.BindingContext[table].Position = 1;
            // Row 1's two errors are joined with CrLf in binding order.
            Assert.Equal("Required\r\nUnknown", Provider.GetError(Box));
        }

        [Fact]
        public void AParseErrorOfABindingShowsOnItsControl()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Age", typeof(int));
            table.Columns.Add("Size", typeof(int));
            table.Rows.Add(5, 6);
            TextBox size = AddBox(100);
            Binding age = Box.DataBindings.Add("Text", table, "Age", true);
            Provider.ContainerControl = Form;
            Provider.DataSource = table;
            // This binding is added after DataSource is set, so the test also covers bindings
            // created later.
            Binding sized = size.DataBindings.Add("Text", table, "Size", true);
            Show();

            // "abc" cannot be parsed to int, so WriteValue fails and the box shows a non-empty
            // error; writing "7" later clears it.
            Box.Text = "abc";
            age.WriteValue();
            Assert.NotEqual("", Provider.GetError(Box));
            size.Text = "xyz";
            sized.WriteValue();
            Assert.NotEqual("", Provider.GetError(size));

            Box.Text = "7";
            age.WriteValue();
            Assert.Equal("", Provider.GetError(Box));
        }

        [Fact]
        public void BindingWaitsForEndInitAndForTheSourcesInitialized()
        {
            BindingSource source = new BindingSource(People(), "");
            Box.DataBindings.Add("Text", source, "Name");
            ISupportInitialize providerInit = Provider, sourceInit = source;
            Provider.ContainerControl = Form;

            // Between BeginInit and EndInit the provider reads no errors. After its own EndInit it
            // still waits while the BindingSource is initializing, and only the source's EndInit
            // brings in "Too short".
            providerInit.BeginInit();
            Provider.DataSource = source;
            Assert.Equal("", Provider.GetError(Box));
            sourceInit.BeginInit();
            providerInit.EndInit();
            Assert.Equal("", Provider.GetError(Box));
            sourceInit.EndInit();
            Assert.Equal("Too short", Provider.GetError(Box));
        }

        [Fact]
        public void ADataMemberTheNewSourceLacksIsReset()
        {
            DataSet people = new DataSet();
            people.Tables.Add(People());
            Provider.ContainerControl = Form;
            Provider.DataSource = people;
            Provider.DataMember = "People";
            Assert.Equal("People", Provider.DataMember);

            // The new, empty DataSet has no People table, so DataMember falls back to the empty
            // string.
            Provider.DataSource = new DataSet();
            Assert.Equal("", Provider.DataMember);
        }
    }
}
