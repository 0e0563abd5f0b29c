// Stand-in for the Windows Phone 7.1 runtime (System.Windows.Controls): a plain replacement with
// only the types and members that the built code calls, so that it runs off the phone.
namespace System.Windows.Controls
{
    /// <summary>
    /// A control that shows one piece of content through a template.
    /// </summary>
    public class ContentControl : FrameworkElement
    {
        private object _content;

        /// <summary>
        /// Setting the content makes this control the parent of content that is an element, and
        /// raises OnContentChanged.
        /// </summary>
        public object Content
        {
            get { return _content; }
            set
            {
                object oldContent = _content;
                _content = value;
                FrameworkElement element = value as FrameworkElement;
                if (element != null)
                {
                    element.Parent = this;
                }
                OnContentChanged(oldContent, value);
            }
        }

        public DataTemplate ContentTemplate { get; set; }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
        }
    }
}
