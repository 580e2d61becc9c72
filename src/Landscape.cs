/*
 * Implements a Paint.NET landscape effect. It sharpens the image by subtracting a radius-1
 * Gaussian blur, raises saturation, darkens the sky with a blue gradient above a horizon row,
 * brightens the ground with a green color-dodge gradient below it, and then multiplies the result
 * by itself. OnCreatePropertyCollection and OnCreateConfigUI define and label the six settings.
 * OnSetRenderInfo copies them into fields, and OnRender then calls Render for each rectangle using
 * those fields. The help dialog reads an embedded resource and decompresses it from base64 and
 * gzip into RTF.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using static PaintDotNet.UnaryPixelOps;
using static PaintDotNet.UserBlendOps;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
using System.IO;
using System.Windows.Forms;

namespace LandscapeEffect
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Sharpen Landscape")]
    public class LandscapeEffectPlugin : PropertyBasedEffect
    {
        public static string StaticName => "Sharpen Landscape";
        /// <summary>
        /// Each read of this property builds a new Bitmap from the embedded resource.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(LandscapeEffectPlugin), "Landscape.png");
        public static string SubmenuName => SubmenuNames.Photo;

        /// <summary>
        /// The Configurable flag makes Paint.NET show the settings dialog before rendering.
        /// </summary>
        public LandscapeEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
        }

        /// <summary>
        /// Going by the labels set in OnCreateConfigUI, these are the horizon position, sky and
        /// grass strength, sharpening, saturation and dynamic range, in that order.
        /// </summary>
        public enum PropertyNames
        {
            Amount1,
            Amount2,
            Amount3,
            Amount4,
            Amount5,
            Amount6
        }

        /// <summary>
        /// These defaults match those in OnCreatePropertyCollection, and OnSetRenderInfo overwrites
        /// them before any render.
        /// </summary>
        Pair<double, double> Amount1 = Pair.Create(0.0, -0.25);
        int Amount2 = 50;
        int Amount3 = 50;
        int Amount4 = 100;
        int Amount5 = 50;
        int Amount6 = 50;

        /// <summary>
        /// Render rebuilds this on every call, while the three blend ops below are created once and
        /// shared across calls.
        /// </summary>
        UnaryPixelOps.HueSaturationLightness saturationOp;
        OverlayBlendOp overlayOp = new OverlayBlendOp();
        ColorDodgeBlendOp dodgeOp = new ColorDodgeBlendOp();
        MultiplyBlendOp multiplyOp = new MultiplyBlendOp();

        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // Launches URLs in the RichTextBox.
            Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            // Focus goes back to the OK button after the link opens.
            btn_HelpBoxOKButton.Focus();
        }

        RichTextBox rtb_HelpBox;
        Button btn_HelpBoxOKButton;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
        /// <summary>
        /// Reads a string resource from a module that is already loaded, without loading it. If the
        /// module is absent or LoadString copies no characters, defaultText is returned.
        /// </summary>
        static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            IntPtr hInstance = GetModuleHandle(libraryName);

            if (hInstance != IntPtr.Zero)
            {
                // The buffer and the limit passed to LoadString are both 1024 characters, so a
                // longer resource string is cut short.
                var result = new StringBuilder(1024);
                int chars = LoadString(hInstance, ident, result, 1024);
                if (chars > 0)
                    return result.ToString();
            }

            return defaultText;
        }

        /// <summary>
        /// Decompresses a string. Used for the embedded compressed .rtf file
        /// </summary>
        /// <param name="compressedText">Compressed string</param>
        /// <returns>Uncompressed string</returns>
        public static string DecompressString(string compressedText)
        {
            byte[] tmpBuffer = Convert.FromBase64String(compressedText);
            using (var inputStream = new MemoryStream())
            {

                // The first four bytes hold the uncompressed length as an Int32, and everything
                // after them is gzip data.
                int lengthUncompressedText = BitConverter.ToInt32(tmpBuffer, 0);
                inputStream.Write(tmpBuffer, 4, tmpBuffer.Length - 4);

                var buffer = new byte[lengthUncompressedText];
                // The stream is rewound so that GZipStream reads from the start of the data just
                // written.
                inputStream.Position = 0;

                using var gzipStream = new GZipStream(inputStream, CompressionMode.Decompress);
                int fetched = 0;

                while (fetched < buffer.Length)
                {
                    // Read may return fewer bytes than requested, so the loop keeps reading until
                    // the buffer is full or Read returns 0 at the end of the stream.
                    int read = gzipStream.Read(buffer, fetched, buffer.Length - fetched);

                    if (read == 0)
                    {
                        break;
                    }

                    fetched += read;
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Receives the resource name set as WindowHelpContent in
        /// OnCustomizeConfigUIWindowProperties. The resource text is base64 and is decoded by
        /// DecompressString before it is shown.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string rtz = "";

            using (Stream stream = asm.GetManifestResourceStream(helpContent))
            using (StreamReader sr = new StreamReader(stream))
            {
                rtz = sr.ReadToEnd();
            }

            using (Form HelpBoxForm = new Form())
            {
                HelpBoxForm.SuspendLayout();
                HelpBoxForm.AutoScaleDimensions = new SizeF(96f, 96f);
                HelpBoxForm.AutoScaleMode = AutoScaleMode.Dpi;
                // The title and button text come from localized user32 strings, with English used
                // if those cannot be loaded.
                HelpBoxForm.Text = StaticName + " - " + LoadLocalizedString("user32", 808, "Help");
                HelpBoxForm.AutoSize = false;
                // The client area is 564 by 392 pixels. The text box takes the top 350, and the OK
                // button sits at y 359 with a height of 24.
                HelpBoxForm.ClientSize = new Size(564, 392);
                HelpBoxForm.MinimumSize = new Size(330, 282);
                HelpBoxForm.FormBorderStyle = FormBorderStyle.Sizable;
                HelpBoxForm.ShowInTaskbar = false;
                HelpBoxForm.MinimizeBox = false;
                HelpBoxForm.StartPosition = FormStartPosition.CenterParent;

                if (StaticIcon != null)
                {
                    // StaticIcon is read once for the null check and again here, so each read
                    // builds its own Bitmap.
                    HelpBoxForm.Icon = Icon.FromHandle(((Bitmap)StaticIcon).GetHicon());
                }
                else
                {
                    HelpBoxForm.ShowIcon = false;
                }

                // declare and set up OK button
                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32", 800, "OK");
                // Any DialogResult other than None closes the modal form when the button is
                // clicked, so ShowDialog returns.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                // With this anchoring the button stays in the bottom-right corner when the form is
                // resized.
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                // add elements to Form
                HelpBoxForm.Controls.Add(btn_HelpBoxOKButton);

                // declare and set up RichTextBox
                rtb_HelpBox = new RichTextBox();
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // This keeps the box's current font face and sets the size to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.rtb_LinkClicked);
                // The RTF is loaded while the box is editable and then locked, so the user cannot
                // change the help text.
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(rtz);
                rtb_HelpBox.ReadOnly = true;

                // add elements to Form
                HelpBoxForm.Controls.Add(rtb_HelpBox);

                // set up the Form
                HelpBoxForm.ResumeLayout();

                // Show dialog
                HelpBoxForm.ShowDialog();
            }
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();

            // Only the second (vertical) component of this pair is used in Render. It runs from -1
            // (top of the selection) to 1 (bottom).
            props.Add(new DoubleVectorProperty(PropertyNames.Amount1, Pair.Create(0.0, -0.25), Pair.Create(-1.0, -1.0), Pair.Create(1.0, 1.0)));
            props.Add(new Int32Property(PropertyNames.Amount2, 50, 0, 100));
            props.Add(new Int32Property(PropertyNames.Amount3, 50, 0, 100));
            // Sharpen goes up to 200 percent, while the other integer settings stop at 100.
            props.Add(new Int32Property(PropertyNames.Amount4, 100, 0, 200));
            props.Add(new Int32Property(PropertyNames.Amount5, 50, 0, 100));
            props.Add(new Int32Property(PropertyNames.Amount6, 50, 0, 100));

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            Rectangle selection = EnvironmentParameters.SelectionBounds;
            // The selected area of the source image is shown behind the horizon control so the
            // user can place the line on the picture.
            ImageResource imageResource = ImageResource.FromImage(EnvironmentParameters.SourceSurface.CreateAliasedBitmap(selection));

            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Position of Horizon");
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.StaticImageUnderlay, imageResource);

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Sky / Grass");
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.ControlColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Blue });

            // The empty label puts the grass slider visually under the "Sky / Grass" heading of
            // the previous one.
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "");
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.ControlColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Green });

            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "Sharpen");

            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, "Saturation");
            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.ControlStyle, SliderControlStyle.SaturationHue);

            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.DisplayName, "Dynamic Range");
            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.ControlColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black } );

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Add help button to Effect UI
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's " + StaticName + " v5.2";
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            // This resource name is passed to OnWindowHelpButtonClicked when the user asks for
            // help.
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "LandscapeEffect.Landscape.rtz";

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            // The values are copied into fields here so that Render, which may run many times,
            // does not read the token.
            Amount1 = token.GetProperty<DoubleVectorProperty>(PropertyNames.Amount1).Value;
            Amount2 = token.GetProperty<Int32Property>(PropertyNames.Amount2).Value;
            Amount3 = token.GetProperty<Int32Property>(PropertyNames.Amount3).Value;
            Amount4 = token.GetProperty<Int32Property>(PropertyNames.Amount4).Value;
            Amount5 = token.GetProperty<Int32Property>(PropertyNames.Amount5).Value;
            Amount6 = token.GetProperty<Int32Property>(PropertyNames.Amount6).Value;

            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // Each call handles only rois[startIndex] through rois[startIndex + length - 1].
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// Values outside 0 to 255 are clamped, and values in range lose their fraction. For
        /// example, 140.7 becomes 140.
        /// </summary>
        private byte ClampToByte(double value)
        {
            if (value < 0) return 0;
            if (value > 255) return 255;
            return (byte)value;
        }

        unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            Rectangle selection = EnvironmentParameters.SelectionBounds;

            ColorBgra sky = ColorBgra.FromBgr(255, 128, 0);
            ColorBgra grass = ColorBgra.FromBgr(0, 128, 0);

            // Maps the vertical setting from -1..1 to a fraction 0..1 of the selection height.
            // With the default -0.25 the fraction is 0.375, so a selection from row 0 to row 400
            // gives a horizon at row 150.
            int horiz = selection.Top + (int)(Math.Round(((Amount1.Second + 1) / 2.0) * (selection.Bottom - selection.Top), 0));

            // Amount5 of 0 passes 100 as the saturation, and the default of 50 passes 250.
            saturationOp = new HueSaturationLightness(0, (100 + (Amount5 * 3)), 0);

            GaussianBlurEffect effect = new GaussianBlurEffect();
            PropertyBasedEffectConfigToken gaussParameters = new PropertyBasedEffectConfigToken(effect.CreatePropertyCollection());
            gaussParameters.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, 1);

            // The blur reads src and writes the blurred rectangle into dst. The loop below reads
            // each dst pixel as the blurred value before overwriting it, so the blur has to run
            // first.
            effect.SetRenderInfo(gaussParameters, new RenderArgs(dst), new RenderArgs(src));
            effect.Render(new Rectangle[] { rect }, 0, 1);
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
                for (int x = rect.Left; x < rect.Right; x++)
                {

                    if (y < horiz)
                    {
                     // Opacity falls linearly from Amount2 percent of 255 at the top of the
                     // selection to 0 at the horizon. With the default 50, the top row gets 127.
                     // When the horizon is at the top this branch never runs, so the divisor is
                     // never zero here.
                     sky.A = (byte)(((255 - ((255.0 * (y - selection.Top)) / (horiz - selection.Top))) * (Amount2 / 100.0)));
                    }
                    else
                        sky.A = 0;

                    if (y > horiz)
                    {
                    // Opacity rises linearly from 0 at the horizon to Amount3 percent of 255 at
                    // the bottom. Rows at or above the horizon take the else branch, which keeps
                    // the divisor away from zero.
                    grass.A = (byte)(((255.0 * (y - horiz)) / (selection.Bottom - horiz)) * (Amount3 / 100.0));
                    }
                    else
                        grass.A = 0;

                    ColorBgra b_avg = *dstPtr;
                    ColorBgra b_single = *srcPtr;

                    // Unsharp mask: the difference between the pixel and its blur is scaled by
                    // Amount4 percent and added back. For example, a source of 120, a blur of 100
                    // and an Amount4 of 100 give 140.
                    double temp_R = b_single.R + (b_single.R - b_avg.R) * Amount4 / 100.0;
                    double temp_G = b_single.G + (b_single.G - b_avg.G) * Amount4 / 100.0;
                    double temp_B = b_single.B + (b_single.B - b_avg.B) * Amount4 / 100.0;

                    b_avg.R = ClampToByte(temp_R);
                    b_avg.G = ClampToByte(temp_G);
                    b_avg.B = ClampToByte(temp_B);

                    *dstPtr = saturationOp.Apply(b_avg);
                    *dstPtr = multiplyOp.Apply(*dstPtr, sky);
                    *dstPtr = dodgeOp.Apply(*dstPtr, grass);

                    // The pixel is multiplied by a copy of itself whose opacity is Amount6
                    // percent. The default 50 gives an alpha of 127, and 0 makes the copy fully
                    // transparent.
                    ColorBgra c_single = *dstPtr;
                    c_single.A = (byte)(Amount6 * 255.0 / 100.0);
                    *dstPtr = multiplyOp.Apply(*dstPtr, c_single);

                    // Both pointers step one pixel to the right together, so they always address
                    // the same x.
                    ++srcPtr;
                    ++dstPtr;
                }
            }
        }
    }
}
