// Stand-in for Paint.NET's effect API: the base classes the plugin derives from and the Gaussian blur it runs.
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Drawing;
using System.Linq;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags { None, Configurable }

    public class EffectOptions
    {
        public EffectFlags Flags { get; set; }
    }

    public class EffectEnvironmentParameters
    {
        public Surface SourceSurface { get; set; }
        public Rectangle SelectionBounds { get; set; }
    }

    public abstract class Effect
    {
        protected Effect(string name, Image image, string subMenuName, EffectOptions options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            Options = options;
        }
        public string Name { get; }
        public Image Image { get; }
        public string SubMenuName { get; }
        public EffectOptions Options { get; }
        public EffectEnvironmentParameters EnvironmentParameters { get; set; }
        public IServiceProvider Services { get; set; }
        protected RenderArgs DstArgs { get; private set; }
        protected RenderArgs SrcArgs { get; private set; }

        public void SetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo(token, dstArgs, srcArgs);
        }
        protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs) { }

        public void Render(Rectangle[] rois, int startIndex, int length) => OnRender(rois, startIndex, length);
        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);
    }

    public abstract class PropertyBasedEffect : Effect
    {
        protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectOptions options) : base(name, image, subMenuName, options) { }

        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();
        protected abstract PropertyCollection OnCreatePropertyCollection();
        protected internal virtual ControlInfo OnCreateConfigUI(PropertyCollection props) => CreateDefaultConfigUI(props);
        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props) => new ControlInfo(props);
        protected internal virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props) { }
    }

    public class PropertyBasedEffectConfigToken
    {
        public PropertyBasedEffectConfigToken(PropertyCollection properties) { Properties = properties; }
        public PropertyCollection Properties { get; }
        public T GetProperty<T>(object propertyName) where T : Property => (T)Properties[propertyName];
        public void SetPropertyValue(object propertyName, object newValue) => Properties[propertyName].Value = newValue;
    }

    // Gaussian-weighted blur of src into dst over the rois, edges clamped.
    public class GaussianBlurEffect : PropertyBasedEffect
    {
        public enum PropertyNames { Radius }
        int radius;

        public GaussianBlurEffect() : base("Gaussian Blur", null, "Blurs", new EffectOptions { Flags = EffectFlags.Configurable }) { }

        protected override PropertyCollection OnCreatePropertyCollection() =>
            new PropertyCollection(new[] { new Int32Property(PropertyNames.Radius, 2, 1, 200) });

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            radius = token.GetProperty<Int32Property>(PropertyNames.Radius).Value;
        }

        protected override unsafe void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            Surface src = SrcArgs.Surface;
            double[] weights = Enumerable.Range(-radius, 2 * radius + 1).Select(d => Math.Exp(-d * d / (2.0 * radius * radius))).ToArray();
            foreach (Rectangle rect in rois.Skip(startIndex).Take(length))
                for (int y = rect.Top; y < rect.Bottom; y++)
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        double total = 0, b = 0, g = 0, r = 0, a = 0;
                        for (int dy = -radius; dy <= radius; dy++)
                            for (int dx = -radius; dx <= radius; dx++)
                            {
                                ColorBgra c = *src.GetPointPointerUnchecked(Math.Min(Math.Max(x + dx, 0), src.Width - 1), Math.Min(Math.Max(y + dy, 0), src.Height - 1));
                                double w = weights[dx + radius] * weights[dy + radius];
                                total += w;
                                b += c.B * w;
                                g += c.G * w;
                                r += c.R * w;
                                a += c.A * w;
                            }
                        *DstArgs.Surface.GetPointPointerUnchecked(x, y) = new ColorBgra
                        {
                            B = (byte)Math.Round(b / total), G = (byte)Math.Round(g / total), R = (byte)Math.Round(r / total), A = (byte)Math.Round(a / total)
                        };
                    }
        }
    }
}
