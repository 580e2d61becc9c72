// Stand-in for the Paint.NET program: loads an effect plugin, shows its menu entry, support info and dialog,
// presses the dialog's help button, and renders an image with the values given.
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace PaintDotNet
{
    public class Host : IShellService, IServiceProvider
    {
        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        /// <summary>
        /// This only prints the URL, whereas Paint.NET's shell service opens it in the web browser.
        /// </summary>
        public void LaunchUrl(IWin32Window owner, string url) => Console.WriteLine("open " + url);

        // Usage: plugin.dll (input.png output.png [Name=value ...] | help)
        static int Main(string[] args)
        {
            try
            {
                bool help = args[1] == "help";
                using (Surface src = help ? new Surface(160, 120) : Open(args[1]))
                using (Surface dst = new Surface(src.Width, src.Height))
                {
                    PropertyBasedEffect effect = Load(args[0], src);
                    Console.Write(Describe(effect));
                    if (help)
                        PressHelp(effect);
                    else
                    {
                        Render(effect, dst, args.Skip(3));
                        dst.CreateAliasedBitmap(dst.Bounds).Save(args[2], ImageFormat.Png);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.GetBaseException().Message.Split('\n')[0]);
                return 1;
            }
        }

        // Creates the plugin's effect with the whole of src as the selection.
        public static PropertyBasedEffect Load(string pluginPath, Surface src)
        {
            // This takes only the first concrete PropertyBasedEffect type in the assembly, whereas
            // Paint.NET loads every effect a plugin defines.
            Type type = Assembly.LoadFrom(pluginPath).GetTypes().First(t => typeof(PropertyBasedEffect).IsAssignableFrom(t) && !t.IsAbstract);
            var effect = (PropertyBasedEffect)Activator.CreateInstance(type);
            effect.Services = new Host();
            effect.EnvironmentParameters = new EffectEnvironmentParameters { SourceSurface = src, SelectionBounds = src.Bounds };
            return effect;
        }

        public static unsafe Surface Open(string imagePath)
        {
            using (var image = new Bitmap(imagePath))
            {
                var surface = new Surface(image.Width, image.Height);
                BitmapData data = image.LockBits(surface.Bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Buffer.MemoryCopy((void*)data.Scan0, surface.GetPointPointerUnchecked(0, 0), data.Stride * data.Height, data.Stride * data.Height);
                image.UnlockBits(data);
                return surface;
            }
        }

        static PropertyCollection WindowProperties(PropertyBasedEffect effect)
        {
            var props = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.WindowTitle, effect.Name),
                new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                new Property(ControlInfoPropertyNames.WindowHelpContent, "")
            });
            effect.OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public static string Describe(PropertyBasedEffect effect)
        {
            var text = new StringBuilder();
            text.AppendLine($"Effects > {effect.SubMenuName} > {effect.Name}, icon {effect.Image.Width}x{effect.Image.Height}");
            var attribute = effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>();
            var info = (IPluginSupportInfo)Activator.CreateInstance(attribute.Type);
            text.AppendLine($"About {attribute.DisplayName}: {info.DisplayName} {info.Version}, author {info.Author}, copyright {info.Copyright}, {info.WebsiteUri}");
            if ((effect.Options.Flags & EffectFlags.Configurable) == 0)
                return text.ToString();
            PropertyCollection window = WindowProperties(effect);
            text.AppendLine($"Dialog \"{window[ControlInfoPropertyNames.WindowTitle].Value}\", help button: {window[ControlInfoPropertyNames.WindowHelpContentType].Value} \"{window[ControlInfoPropertyNames.WindowHelpContent].Value}\"");
            ControlInfo configUI = effect.OnCreateConfigUI(effect.CreatePropertyCollection());
            foreach (Property p in configUI.Properties)
            {
                text.AppendLine($"  {p.Name}: default {p.DefaultValue}, range {p.MinValue} to {p.MaxValue}");
                foreach (var value in configUI.Controls[p.Name])
                    text.AppendLine($"    {value.Key} = {(value.Value is Array a ? string.Join(" ", a.Cast<object>()) : value.Value)}");
            }
            return text.ToString();
        }

        // The dialog's help button.
        public static void PressHelp(PropertyBasedEffect effect)
        {
            PropertyCollection window = WindowProperties(effect);
            // The owner window passed is null, whereas in Paint.NET the effect's dialog owns the
            // help window it opens.
            if ((WindowHelpContentType)window[ControlInfoPropertyNames.WindowHelpContentType].Value == WindowHelpContentType.CustomViaCallback)
                effect.GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(effect, new object[] { null, window[ControlInfoPropertyNames.WindowHelpContent].Value });
        }

        // Renders the selection in bands of 16 rows, with values such as "Amount4=150" or "Amount1=0,-0.5".
        public static void Render(PropertyBasedEffect effect, Surface dst, IEnumerable<string> values)
        {
            var token = new PropertyBasedEffectConfigToken(effect.CreatePropertyCollection());
            foreach (string[] pair in values.Select(v => v.Split('=')))
            {
                double[] numbers = pair[1].Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                token.SetPropertyValue(pair[0], token.Properties[pair[0]] is DoubleVectorProperty ? (object)Pair.Create(numbers[0], numbers[1]) : int.Parse(pair[1]));
            }
            effect.SetRenderInfo(token, new RenderArgs(dst), new RenderArgs(effect.EnvironmentParameters.SourceSurface));
            Rectangle selection = effect.EnvironmentParameters.SelectionBounds;
            Rectangle[] rois = Enumerable.Range(0, (selection.Height + 15) / 16)
                .Select(i => Rectangle.Intersect(selection, new Rectangle(selection.X, selection.Y + i * 16, selection.Width, 16))).ToArray();
            // Each band is rendered in turn on this one thread, whereas Paint.NET spreads the rois
            // over several worker threads at once.
            for (int i = 0; i < rois.Length; i++)
                effect.Render(rois, i, 1);
        }
    }
}
