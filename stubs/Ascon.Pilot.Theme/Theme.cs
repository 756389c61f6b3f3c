// Stand-in for the host client's WPF theme (compile-only here: WPF does not run on Linux). It
// holds the windows, controls and markup extensions that the extension's XAML and code name,
// with only the properties they set; the host's real theme styles them.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.ascon.ru/pilot/2015/controls", "Ascon.Pilot.Theme.Controls")]
[assembly: XmlnsDefinition("http://schemas.ascon.ru/pilot/2015/theme", "Ascon.Pilot.Theme")]

namespace Ascon.Pilot.Theme.Tools
{
    public static class LayoutHelper
    {
        /// <summary>
        /// The active window of the application, else its main window; null without one.
        /// </summary>
        public static System.Windows.Window GetOwnerWindow()
        {
            var application = Application.Current;
            if (application == null)
                return null;
            return application.Windows.OfType<System.Windows.Window>().FirstOrDefault(x => x.IsActive) ?? application.MainWindow;
        }
    }
}

namespace Ascon.Pilot.Theme.Controls
{
    public class Window : System.Windows.Window
    {
    }

    public class DialogWindow : Window
    {
        public static readonly DependencyProperty BorderPanelDrawingProperty =
            DependencyProperty.Register(nameof(BorderPanelDrawing), typeof(bool), typeof(DialogWindow));

        public bool BorderPanelDrawing
        {
            get => (bool)GetValue(BorderPanelDrawingProperty);
            set => SetValue(BorderPanelDrawingProperty, value);
        }

        public void SetParentWindow(System.Windows.Window owner)
        {
            Owner = owner;
        }
    }

    /// <summary>
    /// A key of a resource in the theme.
    /// </summary>
    public class ThemeResourceKey : ComponentResourceKey
    {
        public ThemeResourceKey()
        {
            TypeInTargetAssembly = typeof(ThemeResourceKey);
        }

        public string ResourceKey
        {
            get => ResourceId as string;
            set => ResourceId = value;
        }
    }

    /// <summary>
    /// A value of the theme; the stand-in has none, so the property keeps its default.
    /// </summary>
    public class ThemeResource : MarkupExtension
    {
        public ThemeResource(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// A translated string; the stand-in has no translations and gives the key.
    /// </summary>
    public class Translation : MarkupExtension
    {
        public string Key { get; set; }

        public object BasedOn { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Key;
        }
    }

    public class BasedImageButton : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty BasedImageSourceProperty =
            DependencyProperty.Register(nameof(BasedImageSource), typeof(ImageSource), typeof(BasedImageButton));

        public static readonly DependencyProperty BasedImageStretchProperty =
            DependencyProperty.Register(nameof(BasedImageStretch), typeof(Stretch), typeof(BasedImageButton));

        public static readonly DependencyProperty BasedImageHeightProperty =
            DependencyProperty.Register(nameof(BasedImageHeight), typeof(double), typeof(BasedImageButton));

        public static readonly DependencyProperty BasedImageWidthProperty =
            DependencyProperty.Register(nameof(BasedImageWidth), typeof(double), typeof(BasedImageButton));

        public static readonly DependencyProperty BasedImageScaleProperty =
            DependencyProperty.Register(nameof(BasedImageScale), typeof(double), typeof(BasedImageButton), new PropertyMetadata(1.0));

        public ImageSource BasedImageSource
        {
            get => (ImageSource)GetValue(BasedImageSourceProperty);
            set => SetValue(BasedImageSourceProperty, value);
        }

        public Stretch BasedImageStretch
        {
            get => (Stretch)GetValue(BasedImageStretchProperty);
            set => SetValue(BasedImageStretchProperty, value);
        }

        public double BasedImageHeight
        {
            get => (double)GetValue(BasedImageHeightProperty);
            set => SetValue(BasedImageHeightProperty, value);
        }

        public double BasedImageWidth
        {
            get => (double)GetValue(BasedImageWidthProperty);
            set => SetValue(BasedImageWidthProperty, value);
        }

        public double BasedImageScale
        {
            get => (double)GetValue(BasedImageScaleProperty);
            set => SetValue(BasedImageScaleProperty, value);
        }
    }

    public class BasedImage : Control
    {
        public static readonly DependencyProperty BasedImageSourceProperty =
            BasedImageButton.BasedImageSourceProperty.AddOwner(typeof(BasedImage));

        public static readonly DependencyProperty BasedImageStretchProperty =
            BasedImageButton.BasedImageStretchProperty.AddOwner(typeof(BasedImage));

        public ImageSource BasedImageSource
        {
            get => (ImageSource)GetValue(BasedImageSourceProperty);
            set => SetValue(BasedImageSourceProperty, value);
        }

        public Stretch BasedImageStretch
        {
            get => (Stretch)GetValue(BasedImageStretchProperty);
            set => SetValue(BasedImageStretchProperty, value);
        }
    }

    public class BorderedPanel : Border
    {
        public static readonly DependencyProperty BorderPanelDrawingProperty =
            DialogWindow.BorderPanelDrawingProperty.AddOwner(typeof(BorderedPanel));

        public bool BorderPanelDrawing
        {
            get => (bool)GetValue(BorderPanelDrawingProperty);
            set => SetValue(BorderPanelDrawingProperty, value);
        }
    }

    public class ResizeGrip : Control
    {
    }

    public class ResourceContainer : Decorator
    {
    }

    public class Button : System.Windows.Controls.Button
    {
    }
}
