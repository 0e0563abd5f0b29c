// Stand-in for the Windows Phone 7.1 runtime (System.Windows): a plain replacement with only the
// types and members that the built code calls, so that it runs off the phone.
using System.Collections.Generic;
using System.Windows.Threading;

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
        private ResourceDictionary _resources = new ResourceDictionary();

        /// <summary>
        /// The resources defined on this element.
        /// </summary>
        public ResourceDictionary Resources
        {
            get { return _resources; }
            set { _resources = value; }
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
            Current = this;
        }

        public static Application Current { get; private set; }

        /// <summary>
        /// The application-wide resources (App.xaml's).
        /// </summary>
        public ResourceDictionary Resources { get; set; }

        /// <summary>
        /// The root of the visual tree (the phone's frame).
        /// </summary>
        public UIElement RootVisual { get; set; }
    }
}
