using System.Windows;
using System.Windows.Controls;
using SolnoRen.Utility;
using SolnoRen.ViewModels.DataContracts;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class DataTemplateSelectorTests
    {
        [Fact]
        public void ContentTakesTheTemplateOfItsKeyFromTheNearestResources()
        {
            DataTemplate nearTemplate = new DataTemplate();
            DataTemplate appTemplate = new DataTemplate();
            Application.Current.Resources[ConversationMessageViewModel.DATATEMPLATE_SENTTEXT] = appTemplate;
            // This key exists only in the application resources, so its lookup falls back past the
            // control.
            Application.Current.Resources[ConversationMessageViewModel.DATATEMPLATE_RECEIVEDPHOTO] = appTemplate;
            ContentControl list = new ContentControl();
            list.Resources.Add(ConversationMessageViewModel.DATATEMPLATE_SENTTEXT, nearTemplate);
            DataTemplateSelector selector = new DataTemplateSelector();
            list.Content = selector;

            // The control's own resources win over the application's for the same key.
            selector.Content = new ConversationMessageViewModel { direction = "Sent" };
            Assert.Same(nearTemplate, selector.ContentTemplate);

            // Null content leaves the last template in place.
            selector.Content = null;
            Assert.Same(nearTemplate, selector.ContentTemplate);

            selector.Content = new ConversationMessageViewModel { direction = "Received", binary_mimetype = "image/jpeg" };
            Assert.Same(appTemplate, selector.ContentTemplate);

            // A view model with no direction matches no key, so no template is set.
            selector.Content = new ConversationMessageViewModel();
            Assert.Null(selector.ContentTemplate);
        }
    }
}
