/*
 * Tests each public feature of the error provider on FormTest's form: construction, SetError,
 * placement, blinking, images, tooltips, data-bound errors, icon clicks, Clear and Dispose,
 * themes, the About box and designer support. Most tests call Show first so the controls have
 * handles, then read the provider's state through FormTest's reflection helpers Icon, Field, Call
 * and Blinking. Hover and click tests move the real pointer with xdotool and use Pump to wait for
 * the resulting messages. xUnit builds a new test object, and with it a new form and provider, for
 * each test and disposes them afterwards.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace C1.Win.SuperTooltip.Tests
{
    /// <summary>
    /// One test for each job of the error provider, on a form shown under Xvfb.
    /// </summary>
    public class JobTests : FormTest
    {
        [Fact]
        public void EachConstructorRunsAsAnUnlicensedEvaluationCopy()
        {
            // Standard error is swapped for a StringWriter so the message from each construction
            // can be counted; the finally block restores the real writer even when an assertion
            // fails.
            TextWriter standardError = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                using (Container container = new Container())
                {
                    // Three constructions follow: parameterless, with a container, and with a
                    // form. The test expects one message line from each.
                    new C1SuperErrorProvider().Dispose();
                    C1SuperErrorProvider contained = new C1SuperErrorProvider(container);
                    // The container overload adds the provider to the container, which disposes it
                    // when its using block ends.
                    Assert.Same(contained, container.Components[0]);
                    using (C1SuperErrorProvider onForm = new C1SuperErrorProvider(Form))
                    {
                        Assert.Same(Form, onForm.ContainerControl);
                    }
                }
            }
            finally
            {
                Console.SetError(standardError);
            }
            // Empty entries are dropped so that a trailing newline does not count as a fourth
            // line.
            string[] lines = captured.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.All(lines, line => Assert.Contains("C1.Win.SuperTooltip.C1SuperErrorProvider runs without a licence", line));
        }

        [Fact]
        public void SetErrorShowsTheIconBesideTheControl()
        {
            Provider.SetError(Box, "Required");
            // The error is already stored, but the test expects no icon until the form is shown.
            Assert.Null(Icon(Box));
            Show();

            Control icon = Icon(Box);
            // The icon is a child of the form, not of the box, and sits at child index 0, the
            // front of the z-order, so other controls cannot cover it.
            Assert.Same(Form, icon.Parent);
            Assert.Equal(0, Form.Controls.GetChildIndex(icon));
            Assert.Equal("Required", Provider.GetError(Box));
            // A control that never had an error gives the empty string, not null.
            Assert.Equal("", Provider.GetError(new TextBox()));
            Assert.Throws<ArgumentNullException>(() => Provider.SetError(null, "x"));

            // Hiding the control removes its icon, and showing it again brings the icon back with
            // the stored error.
            Box.Visible = false;
            Assert.Null(Icon(Box));
            Box.Visible = true;
            Assert.NotNull(Icon(Box));

            Provider.SetError(Box, "");
            Assert.Null(Icon(Box));
            Assert.False(Form.Controls.Contains(icon));

            Provider.SetError(Box, "Again");
            // Disposing the control drops its entry from _errorInfoList and its icon from the
            // form, and the box itself leaves Controls, so the form ends up empty.
            Box.Dispose();
            Assert.Empty((ArrayList)Field(Provider, "_errorInfoList"));
            Assert.Empty(Form.Controls);
        }

        [Fact]
        public void AlignmentAndPaddingPlaceTheIcon()
        {
            Show();
            Provider.SetError(Box, "Bad");
            Provider.SetIconPadding(Box, 2);
            // The default alignment places the icon to the right and centred vertically. The box
            // spans x 100 to 220 and y 50 to 70, so the icon lands at x 220 + 2 = 222 and y 50 +
            // (20 - 16) / 2 = 52.
            Assert.Equal(new Rectangle(222, 52, 16, 16), Icon(Box).Bounds);

            Provider.SetIconAlignment(Box, ErrorIconAlignment.MiddleLeft);
            // MiddleLeft puts the icon to the left of the box, at x 100 - 2 - 16 = 82.
            Assert.Equal(new Rectangle(82, 52, 16, 16), Icon(Box).Bounds);
            Assert.Equal(ErrorIconAlignment.MiddleLeft, Provider.GetIconAlignment(Box));
            Assert.Equal(2, Provider.GetIconPadding(Box));
        }

        [Fact]
        public void ANewErrorBlinksBlinkCountTimesThenStaysVisible()
        {
            Show();
            Provider.BlinkRate = 20;
            Provider.BlinkCount = 3;
            Provider.SetError(Box, "Bad");
            Control icon = Icon(Box);
            // A 20 ms rate and three blinks keep the run short. The extra Tick handler counts the
            // ticks that leave the icon hidden.
            int hidden = 0;
            ((Timer)Field(Provider, "_blinkTimer")).Tick += delegate
            {
                if (!Drawn(icon))
                    hidden++;
            };

            Assert.True(Pump(() => !Blinking));
            // Three blinks mean three hidden phases, and once the timer stops the icon must be
            // left drawn.
            Assert.Equal(3, hidden);
            Assert.True(Drawn(icon));

            // Under the default style, setting the same text again does not restart blinking, but
            // a different text does.
            Provider.SetError(Box, "Bad");
            Assert.False(Blinking);
            Provider.SetError(Box, "Worse");
            Assert.True(Blinking);
        }

        [Fact]
        public void IconImageAndHotImageGiveTheLook()
        {
            Show();
            Provider.SetError(Box, "Bad");
            Control icon = Icon(Box);
            // Icon refuses null, and ShouldSerializeIcon stays false while the default icon is in
            // use, so the designer writes no Icon value.
            Assert.Throws<ArgumentNullException>(() => Provider.Icon = null);
            Assert.False((bool)Call("ShouldSerializeIcon"));

            Provider.Icon = SystemIcons.Warning;
            Assert.Equal(new Size(16, 16), icon.Size);
            Assert.True((bool)Call("ShouldSerializeIcon"));
            // ResetIcon is called through reflection, as the property grid would call it, and
            // restores the default.
            Call("ResetIcon");
            Assert.False((bool)Call("ShouldSerializeIcon"));

            // An Image takes over from Icon, and the icon control takes the image's size.
            Provider.Image = new Bitmap(10, 10);
            Assert.Equal(new Size(10, 10), icon.Size);
            Provider.ImageHot = new Bitmap(20, 20);
            // Resting the real pointer on the icon swaps in ImageHot and its 20-by-20 size, and
            // moving away brings back the 10-by-10 Image. Pump waits because the swap follows
            // mouse messages.
            MoveTo(icon);
            Assert.True(Pump(() => icon.Size == new Size(20, 20)));
            MoveAway();
            Assert.True(Pump(() => icon.Size == new Size(10, 10)));
        }

        [Fact]
        public void RestingOnTheIconShowsTheErrorInTheTooltip()
        {
            using (C1SuperTooltip tooltip = new C1SuperTooltip())
            using (C1SuperTooltip other = new C1SuperTooltip())
            {
                Provider.ToolTip = tooltip;
                // A one-second rate keeps the icon blinking when the popup arrives.
                Provider.BlinkRate = 1000;
                Show();
                Provider.SetError(Box, "Bad");
                Control icon = Icon(Box);
                Control popped = null;
                // The popup reports the icon, not the text box, because the error text is set as
                // the tooltip of the icon.
                tooltip.Popup += delegate (object sender, PopupEventArgs e) { popped = e.Control; };

                MoveTo(icon);
                Assert.True(Pump(() => popped != null));
                Assert.Same(icon, popped);
                Assert.Equal("Bad", TipText(tooltip, icon));
                // Ten ticks of a second were left; the popup ends the blinking at once.
                MoveAway();
                Assert.True(Pump(() => !Blinking));

                // Switching ToolTip moves the text: the old tooltip loses it and the new one gets
                // it.
                Provider.ToolTip = other;
                Assert.Equal("", TipText(tooltip, icon));
                Assert.Equal("Bad", TipText(other, icon));
            }
        }

        [Fact]
        public void ErrorsOfTheCurrentItemShowOnTheBoundControls()
        {
            DataTable table = People();
            TextBox city = AddBox(100);
            Box.DataBindings.Add("Text", table, "Name", true);
            city.DataBindings.Add("Text", table, "City", true);
            // Both boxes are bound with formatting on. ContainerControl and DataSource let the
            // provider find their bindings, and the errors come from the row at the binding
            // position.
            Provider.ContainerControl = Form;
            Provider.DataSource = table;
            Show();
            // Row 0 has only a Name error, so the City box gets the empty string.
            Assert.Equal("Too short", Provider.GetError(Box));
            Assert.Equal("", Provider.GetError(city));

            Form.BindingContext[table].Position = 1;
            Assert.Equal("Required", Provider.GetError(Box));
            Assert.Equal("Unknown", Provider.GetError(city));

            // The column change refreshes the provider, which then shows the error set just before
            // the edit.
            table.Rows[1].SetColumnError("City", "Closed");
            table.Rows[1]["City"] = "Rome";
            Assert.Equal("Closed", Provider.GetError(city));

            // ClearErrors raises no column change, so UpdateBinding is called to read the errors
            // again.
            table.Rows[1].ClearErrors();
            Provider.UpdateBinding();
            Assert.Equal("", Provider.GetError(Box));

            table.Rows[0].SetColumnError("Name", "Too short");
            Form.BindingContext[table].Position = 0;
            Assert.NotNull(Icon(Box));
            // With the rows cleared there is no current item, so the error and its icon both go
            // away.
            table.Rows.Clear();
            Assert.Equal("", Provider.GetError(Box));
            Assert.Null(Icon(Box));
        }

        [Fact]
        public void ClickingTheIconReportsTheControlAndItsError()
        {
            Show();
            Provider.SetError(Box, "Bad");
            Control icon = Icon(Box);
            IconClickEventArgs click = null, doubleClick = null;
            Provider.IconClick += delegate (object sender, IconClickEventArgs e) { click = e; };
            Provider.IconDoubleClick += delegate (object sender, IconClickEventArgs e) { doubleClick = e; };

            MoveTo(icon);
            // xdotool button 3 is the right button. The expected location, (8, 8) inside the
            // 16-by-16 icon in screen coordinates, is the centre that MoveTo aims at.
            Mouse("click 3");
            Assert.True(Pump(() => click != null));
            Assert.Same(Box, click.Control);
            Assert.Equal("Bad", click.Error);
            Assert.Equal(MouseButtons.Right, click.Button);
            Assert.Equal(1, click.Clicks);
            Assert.Equal(icon.PointToScreen(new Point(8, 8)), click.Location);

            // Two left clicks 50 ms apart make a double click, reported with Clicks equal to 2.
            Mouse("click --repeat 2 --delay 50 1");
            Assert.True(Pump(() => doubleClick != null));
            Assert.Equal(2, doubleClick.Clicks);
            Assert.Equal(MouseButtons.Left, doubleClick.Button);
            MoveAway();
        }

        [Fact]
        public void ClearAndDisposeRemoveEveryIcon()
        {
            Show();
            TextBox other = AddBox(100);
            Provider.SetError(Box, "A");
            Provider.SetError(other, "B");
            // Two new errors start the blink timer.
            Assert.True(Blinking);

            // Clear removes every icon and error text and stops the timer. The form keeps only its
            // two text boxes.
            Provider.Clear();
            Assert.Null(Icon(Box));
            Assert.Equal(2, Form.Controls.Count);
            Assert.Equal("", Provider.GetError(other));
            Assert.False(Blinking);

            Provider.SetError(Box, "C");
            // Dispose sets _blinkTimer to null, removes the icon and forgets the error.
            Provider.Dispose();
            Assert.Null(Field(Provider, "_blinkTimer"));
            Assert.Equal(2, Form.Controls.Count);
            Assert.Equal("", Provider.GetError(Box));
        }

        [Fact]
        public void ThemeSetsImageAndHotImage()
        {
            Bitmap image = new Bitmap(12, 12), hot = new Bitmap(14, 14);
            // The keys follow the path form that ThemeImages.GetImage looks up.
            Hashtable theme = new Hashtable();
            theme[@"C1SuperTooltip\C1SuperErrorProvider\Image"] = image;
            theme[@"C1SuperTooltip\C1SuperErrorProvider\ImageHot"] = hot;
            C1.Win.Themes.Shared.IC1ThemeControl themed = Provider;

            // A null theme leaves Image null.
            themed.ThemeChanged(null);
            Assert.Null(Provider.Image);
            themed.ThemeChanged(theme);
            Assert.Same(image, Provider.Image);
            Assert.Same(hot, Provider.ImageHot);
        }

        [Fact]
        public void ShowAboutBoxOpensTheAboutDialog()
        {
            string caption = null;
            // ShowAboutBox blocks while its dialog is open. A timer ticking inside the dialog's
            // message loop records the caption of the first open form other than the test's form,
            // then closes it.
            using (Timer closer = new Timer())
            {
                closer.Interval = 50;
                closer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open != Form)
                        {
                            caption = open.Text;
                            open.Close();
                            return;
                        }
                    }
                };
                closer.Start();
                Provider.ShowAboutBox();
            }
            Assert.Equal("About C1SuperErrorProvider", caption);
        }

        [Fact]
        public void DesignerExtendsControlsAndTakesTheRootForm()
        {
            IExtenderProvider extender = Provider;
            // Ordinary controls are extended, but forms and tool strips are not.
            Assert.True(extender.CanExtend(Box));
            Assert.False(extender.CanExtend(Form));
            Assert.False(extender.CanExtend(new ToolStrip()));

            // A provider created through a design surface's host takes the design's root form as
            // its ContainerControl.
            using (DesignSurface surface = new DesignSurface(typeof(Form)))
            {
                IDesignerHost host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
                C1SuperErrorProvider designed = (C1SuperErrorProvider)host.CreateComponent(typeof(C1SuperErrorProvider));
                Assert.Same(host.RootComponent, designed.ContainerControl);
            }
        }
    }
}
