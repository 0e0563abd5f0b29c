using System.Windows;
using System.Windows.Controls;

namespace SolnoRen.Utility
{
    /// <summary>
    /// Chooses its template from its content. The content must implement IDataTemplateSelector;
    /// other content throws an InvalidCastException, and null content keeps the template.
    /// </summary>
    public class DataTemplateSelector : ContentControl
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent != null)
            {
                ContentTemplate = this.FindResource<DataTemplate>(((IDataTemplateSelector)newContent).GetDataTemplateKey());
            }
        }
    }
}
