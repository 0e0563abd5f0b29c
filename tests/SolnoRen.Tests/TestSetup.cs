using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using Xunit;

// The BOL keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoRen.Tests
{
    /// <summary>
    /// Starts what the phone starts before any page: the culture (phone numbers and country codes
    /// depend on it) and the application with its root visual.
    /// </summary>
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void Start()
        {
            CultureInfo culture = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.CurrentCulture = culture;

            new Application { RootVisual = new FrameworkElement() };
        }
    }
}
