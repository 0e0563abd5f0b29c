// Stand-in for the Windows Phone 7.1 runtime (System.Windows): a plain replacement with only the
// types and members that the built code calls, so that it runs off the phone.
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// An object that belongs to the one UI thread.
    /// </summary>
    public class DependencyObject
    {
        /// <summary>
        /// The UI thread's dispatcher; every object shares the same one, as on the phone.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get { return Dispatcher.UIDispatcher; }
        }
    }

    public class UIElement : DependencyObject
    {
    }

    public class FrameworkElement : UIElement
    {
        private readonly ResourceDictionary _resources = new ResourceDictionary();

        /// <summary>
        /// The resources defined on this element.
        /// </summary>
        public ResourceDictionary Resources
        {
            get { return _resources; }
        }

        /// <summary>
        /// The element that holds this one, set when it becomes another control's content.
        /// </summary>
        public DependencyObject Parent { get; internal set; }
    }

    public class DataTemplate : DependencyObject
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    /// <summary>
    /// The four sides of a frame, in device pixels.
    /// </summary>
    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    /// <summary>
    /// Keyed resources; a missing key reads as null.
    /// </summary>
    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public object this[object key]
        {
            get
            {
                object value;
                return _items.TryGetValue(key, out value) ? value : null;
            }
            set { _items[key] = value; }
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }

        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }
    }

    /// <summary>
    /// The running application; the last one constructed is Current.
    /// </summary>
    public class Application
    {
        public Application()
        {
            Resources = new ResourceDictionary();
            // The phone's theme resource, here the dark theme's white foreground.
            Resources.Add("PhoneForegroundColor", Color.FromArgb(255, 255, 255, 255));
            Current = this;
        }

        public static Application Current { get; private set; }

        /// <summary>
        /// The application-wide resources (App.xaml's).
        /// </summary>
        public ResourceDictionary Resources { get; private set; }

        /// <summary>
        /// The root of the visual tree (the phone's frame).
        /// </summary>
        public UIElement RootVisual { get; set; }

        /// <summary>
        /// Reads the application's XAML file and puts each keyed sys:String, sys:Boolean and
        /// sys:Int32 resource into the application's resources, as the phone does on start.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.IsAbsoluteUri ? resourceLocator.LocalPath : resourceLocator.OriginalString;
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument document = XDocument.Load(path);
            ResourceDictionary resources = ((Application)component).Resources;
            foreach (XElement resource in document.Root.Descendants())
            {
                XAttribute key = resource.Attribute(xaml + "Key");
                if (key == null || resource.Name.NamespaceName != "clr-namespace:System;assembly=mscorlib")
                {
                    continue;
                }
                switch (resource.Name.LocalName)
                {
                    case "String":
                        resources[key.Value] = resource.Value;
                        break;
                    case "Boolean":
                        resources[key.Value] = bool.Parse(resource.Value);
                        break;
                    case "Int32":
                        resources[key.Value] = int.Parse(resource.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }
    }
}
