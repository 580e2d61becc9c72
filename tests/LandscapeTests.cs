using LandscapeEffect;
using PaintDotNet;
using PaintDotNet.Effects;
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public unsafe class LandscapeTests
    {
        /// <summary>
        /// Every test surface is Size by Size pixels, so Size / 2 is the middle row or column and
        /// Size - 1 is the last one.
        /// </summary>
        const int Size = 32;

        /// <summary>
        /// Loads the plugin from its own built assembly through Host.Load, with the whole of src as
        /// the selection, so each call gives a new effect instance.
        /// </summary>
        static PropertyBasedEffect Load(Surface src) => Host.Load(typeof(LandscapeEffectPlugin).Assembly.Location, src);

        static Surface Paint(Func<int, int, ColorBgra> color)
        {
            var surface = new Surface(Size, Size);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    *surface.GetPointPointerUnchecked(x, y) = color(x, y);
            return surface;
        }

        static Surface Render(Surface src, string values = "")
        {
            var dst = new Surface(Size, Size);
            // Splitting on spaces with empty entries removed turns "" into no settings at all, so
            // the plugin's defaults apply. It also lets AllZero end in a space before further
            // pairs are appended.
            Host.Render(Load(src), dst, values.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return dst;
        }

        static ColorBgra Grey(int value) => ColorBgra.FromBgr((byte)value, (byte)value, (byte)value);

        /// <summary>
        /// Amount1, the horizon position, keeps its default, and the other five amounts are
        /// switched off, so one amount can then be raised on its own.
        /// </summary>
        const string AllZero = "Amount2=0 Amount3=0 Amount4=0 Amount5=0 Amount6=0 ";

        [Fact]
        public void MenuEntryAndSupportInfoComeFromThePlugin()
        {
            string text = Host.Describe(Load(new Surface(Size, Size)));
            Assert.Contains("Effects > Photo > Sharpen Landscape, icon 16x16", text);
            Assert.Contains("About Sharpen Landscape: Sharpen Landscape 5.2.0.0, author Copyright © ElvoZa, copyright Sharpen Landscape, https://elvoza.com/pdn", text);
        }

        [Fact]
        public void DialogHasTitleHelpAndHorizonOverTheSelection()
        {
            string text = Host.Describe(Load(new Surface(Size, Size)));
            Assert.Contains("Dialog \"ElvoZa's Sharpen Landscape v5.2\", help button: CustomViaCallback \"LandscapeEffect.Landscape.rtz\"", text);
            // AppendLine writes Environment.NewLine, so carriage returns are stripped before
            // matching this two-line property entry.
            Assert.Contains("  Amount1: default (0, -0.25), range (-1, -1) to (1, 1)\n    DisplayName = Position of Horizon", text.Replace("\r", ""));
            Assert.Contains($"StaticImageUnderlay = image {Size}x{Size}", text);
        }

        [Fact]
        public void HelpButtonOpensTheHelpWindow()
        {
            string title = null, text = null;
            // The handler runs whenever the message loop of a window opened by the help button
            // goes idle. It records the first open form's title and RichTextBox text, then closes
            // the form so that PressHelp can return. When no form is open it does nothing.
            EventHandler close = (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form == null)
                    return;
                title = form.Text;
                text = form.Controls.OfType<RichTextBox>().Single().Text;
                form.Close();
            };
            Application.Idle += close;
            try
            {
                Host.PressHelp(Load(new Surface(Size, Size)));
            }
            finally
            {
                // The handler is unhooked in finally, so a failing press does not leave it
                // attached for later tests.
                Application.Idle -= close;
            }
            Assert.Equal("Sharpen Landscape - Help", title);
            Assert.Contains("Position of Horizon", text);
            Assert.Contains("https://ElvoZa.com/pdn", text);
        }

        [Fact]
        public void DefaultsTurnTheSkyBlueAndTheGrassGreen()
        {
            Surface dst = Render(Paint((x, y) => Grey(128)));
            // Rows 0 and Size - 1 are the top and bottom of the full selection. On a flat grey
            // source, any colour cast there can only come from the effect.
            ColorBgra sky = *dst.GetPointPointerUnchecked(5, 0), grass = *dst.GetPointPointerUnchecked(5, Size - 1);
            Assert.True(sky.B > sky.G && sky.G > sky.R, sky.ToString());
            Assert.True(grass.G > grass.R && grass.G > grass.B, grass.ToString());

            // A selection that starts lower down has its own horizon, sky at its top row.
            PropertyBasedEffect effect = Load(Paint((x, y) => Grey(128)));
            effect.EnvironmentParameters.SelectionBounds = new System.Drawing.Rectangle(0, Size / 2, Size, Size / 2);
            // dst is reused, so only row Size / 2, the top of the new selection, is read back.
            Host.Render(effect, dst, new string[0]);
            sky = *dst.GetPointPointerUnchecked(5, Size / 2);
            Assert.True(sky.B > sky.G && sky.G > sky.R, sky.ToString());
        }

        [Fact]
        public void AllAmountsZeroGiveBackTheInput()
        {
            // Each channel varies from pixel to pixel, so any change shows. x * y goes up to 961,
            // and the byte cast wraps it: 31 * 31 = 961 becomes 193.
            Surface src = Paint((x, y) => ColorBgra.FromBgr((byte)(x * 8), (byte)(y * 8), (byte)(x * y)));
            Surface dst = Render(src, AllZero);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    Assert.Equal(*src.GetPointPointerUnchecked(x, y), *dst.GetPointPointerUnchecked(x, y));
        }

        [Fact]
        public void SharpenSteepensAnEdge()
        {
            // The edge lies between columns 15 and 16. Sharpening should undershoot on the dark
            // side and overshoot on the light side. Column 0, far from the edge, keeps its 100.
            Surface dst = Render(Paint((x, y) => Grey(x < Size / 2 ? 100 : 150)), AllZero + "Amount4=200");
            Assert.True(dst.GetPointPointerUnchecked(Size / 2 - 1, 9)->R < 100);
            Assert.True(dst.GetPointPointerUnchecked(Size / 2, 9)->R > 150);
            Assert.Equal(100, dst.GetPointPointerUnchecked(0, 9)->R);
        }

        [Fact]
        public void SaturationBoostsColourAndLeavesGreyAlone()
        {
            // Column 0 is grey, so a saturation boost has no colour to spread there. Column 1 has
            // B above R, so those channels should move further apart.
            Surface dst = Render(Paint((x, y) => x == 0 ? Grey(90) : ColorBgra.FromBgr(140, 120, 100)), AllZero + "Amount5=100");
            Assert.Equal(Grey(90), *dst.GetPointPointerUnchecked(0, 3));
            ColorBgra colour = *dst.GetPointPointerUnchecked(1, 3);
            Assert.True(colour.B > 140 && colour.R < 100, colour.ToString());
        }

        [Fact]
        public void ValuesOutsideTheRangesAreRefused()
        {
            // Both settings are refused by the property setter inside Host.Render before any pixel
            // is drawn. 201 is above Amount4's maximum, and -1.5 is below the horizon's lower y of
            // -1.
            Assert.Throws<ArgumentOutOfRangeException>(() => Render(Paint((x, y) => Grey(0)), "Amount4=201"));
            Assert.Throws<ArgumentOutOfRangeException>(() => Render(Paint((x, y) => Grey(0)), "Amount1=0,-1.5"));
        }
    }
}
