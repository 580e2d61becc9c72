// Stand-in for Paint.NET's plugin API: the types and members that the Sharpen Landscape plugin calls.
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    public class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type type) { Type = type; }
        public Type Type { get; }
        public string DisplayName { get; set; }
    }

    public static class SubmenuNames
    {
        public const string Photo = "Photo";
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider services) => (T)services.GetService(typeof(T));
    }

    public struct Pair<T, U>
    {
        public Pair(T first, U second) { First = first; Second = second; }
        public T First { get; }
        public U Second { get; }
        public override string ToString() => $"({First}, {Second})";
    }

    public static class Pair
    {
        public static Pair<T, U> Create<T, U>(T first, U second) => new Pair<T, U>(first, second);
    }

    public struct ColorBgra
    {
        public byte B, G, R, A;
        public static ColorBgra FromBgr(byte b, byte g, byte r) => new ColorBgra { B = b, G = g, R = r, A = 255 };
        public static ColorBgra White => FromBgr(255, 255, 255);
        public static ColorBgra Blue => FromBgr(255, 0, 0);
        public static ColorBgra Green => FromBgr(0, 128, 0);
        public static ColorBgra Black => FromBgr(0, 0, 0);
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }

    public unsafe class Surface : IDisposable
    {
        readonly IntPtr scan0;
        public Surface(int width, int height)
        {
            Width = width;
            Height = height;
            scan0 = Marshal.AllocHGlobal(width * height * 4);
        }
        public int Width { get; }
        public int Height { get; }
        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);
        public ColorBgra* GetPointPointerUnchecked(int x, int y) => (ColorBgra*)scan0 + y * Width + x;
        public Bitmap CreateAliasedBitmap(Rectangle bounds) =>
            new Bitmap(bounds.Width, bounds.Height, Width * 4, PixelFormat.Format32bppArgb, (IntPtr)GetPointPointerUnchecked(bounds.X, bounds.Y));
        public void Dispose() => Marshal.FreeHGlobal(scan0);
    }

    public class RenderArgs
    {
        public RenderArgs(Surface surface) { Surface = surface; }
        public Surface Surface { get; }
    }

    public class UnaryPixelOps
    {
        // Saturation 100 keeps a pixel, more pushes it away from its grey; the plugin's hue and lightness are 0, no change.
        public class HueSaturationLightness
        {
            readonly int saturation;
            /// <summary>
            /// The hue and lightness arguments are dropped, so only saturation is applied, whereas
            /// Paint.NET's op also shifts hue and changes lightness.
            /// </summary>
            public HueSaturationLightness(int hue, int saturation, int lightness) { this.saturation = saturation; }
            public ColorBgra Apply(ColorBgra color)
            {
                int grey = (color.R * 77 + color.G * 150 + color.B * 29) >> 8;
                color.B = Saturate(color.B, grey);
                color.G = Saturate(color.G, grey);
                color.R = Saturate(color.R, grey);
                return color;
            }
            byte Saturate(byte channel, int grey) => (byte)Math.Min(255, Math.Max(0, grey + (channel - grey) * saturation / 100));
        }
    }

    public class UserBlendOps
    {
        // Blends rhs over lhs, weighted by rhs's alpha.
        public abstract class UserBlendOp
        {
            protected abstract int Blend(int lhs, int rhs);
            public ColorBgra Apply(ColorBgra lhs, ColorBgra rhs)
            {
                lhs.B = Mix(lhs.B, rhs.B, rhs.A);
                lhs.G = Mix(lhs.G, rhs.G, rhs.A);
                lhs.R = Mix(lhs.R, rhs.R, rhs.A);
                lhs.A = (byte)(lhs.A + rhs.A * (255 - lhs.A) / 255);
                return lhs;
            }
            byte Mix(byte lhs, byte rhs, byte alpha) => (byte)(lhs + (Blend(lhs, rhs) - lhs) * alpha / 255);
        }

        public class MultiplyBlendOp : UserBlendOp
        {
            protected override int Blend(int lhs, int rhs) => lhs * rhs / 255;
        }

        public class ColorDodgeBlendOp : UserBlendOp
        {
            protected override int Blend(int lhs, int rhs) => rhs == 255 ? 255 : Math.Min(255, lhs * 255 / (255 - rhs));
        }

        public class OverlayBlendOp : UserBlendOp
        {
            protected override int Blend(int lhs, int rhs) => lhs < 128 ? 2 * lhs * rhs / 255 : 255 - 2 * (255 - lhs) * (255 - rhs) / 255;
        }
    }
}

namespace PaintDotNet.AppModel
{
    public interface IShellService
    {
        void LaunchUrl(IWin32Window owner, string url);
    }
}

namespace PaintDotNet.PropertySystem
{
    public class Property
    {
        object value;
        public Property(object name, object defaultValue, object minValue = null, object maxValue = null)
        {
            Name = name.ToString();
            value = DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public string Name { get; }
        public object DefaultValue { get; }
        public object MinValue { get; }
        public object MaxValue { get; }
        public object Value
        {
            get { return value; }
            set
            {
                if (!Accepts(value))
                    throw new ArgumentOutOfRangeException(Name, value, $"{Name} must be from {MinValue} to {MaxValue}, not {value}");
                this.value = value;
            }
        }
        protected virtual bool Accepts(object value) => true;
    }

    public class Int32Property : Property
    {
        public Int32Property(object name, int defaultValue, int minValue, int maxValue) : base(name, defaultValue, minValue, maxValue) { }
        public new int Value { get { return (int)base.Value; } set { base.Value = value; } }
        protected override bool Accepts(object value) => (int)value >= (int)MinValue && (int)value <= (int)MaxValue;
    }

    public class DoubleVectorProperty : Property
    {
        public DoubleVectorProperty(object name, Pair<double, double> defaultValue, Pair<double, double> minValue, Pair<double, double> maxValue)
            : base(name, defaultValue, minValue, maxValue) { }
        public new Pair<double, double> Value { get { return (Pair<double, double>)base.Value; } set { base.Value = value; } }
        protected override bool Accepts(object value)
        {
            var v = (Pair<double, double>)value;
            var min = (Pair<double, double>)MinValue;
            var max = (Pair<double, double>)MaxValue;
            return v.First >= min.First && v.First <= max.First && v.Second >= min.Second && v.Second <= max.Second;
        }
    }

    public class PropertyCollection : List<Property>
    {
        public PropertyCollection(IEnumerable<Property> properties) : base(properties) { }
        public Property this[object name] => this.First(p => p.Name == name.ToString());
    }
}

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName, SliderSmallChangeX, SliderLargeChangeX, UpDownIncrementX, SliderSmallChangeY, SliderLargeChangeY, UpDownIncrementY,
        DecimalPlaces, StaticImageUnderlay, ControlColors, ControlStyle, WindowTitle, WindowHelpContentType, WindowHelpContent
    }

    public enum SliderControlStyle { SaturationHue }

    public enum WindowHelpContentType { None, CustomViaCallback }

    public class ImageResource
    {
        public Image Image { get; private set; }
        public static ImageResource FromImage(Image image) => new ImageResource { Image = image };
        public override string ToString() => $"image {Image.Width}x{Image.Height}";
    }

    // One control per property, holding the values set for it.
    public class ControlInfo
    {
        public ControlInfo(PropertyCollection properties)
        {
            Properties = properties;
            Controls = properties.ToDictionary(p => p.Name, p => new Dictionary<ControlInfoPropertyNames, object> { [ControlInfoPropertyNames.DisplayName] = p.Name });
        }
        public PropertyCollection Properties { get; }
        public Dictionary<string, Dictionary<ControlInfoPropertyNames, object>> Controls { get; }
        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object propertyValue) =>
            Controls[propertyName.ToString()][controlPropertyName] = propertyValue;
    }
}
