using DepthTransformer.Composition.WindowsRuntimeHelpers;
using System.Windows;

namespace DepthTransformer
{
    /// <summary>
    /// The start. MainWindow (StartupUri) switches the merged language dictionary to the
    /// language of the settings.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Windows.UI.Composition needs a DispatcherQueue on the UI thread of a desktop program;
        /// it lives as long as the program, so the controller is kept here.
        /// </summary>
        private object _dispatcherQueueController;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            _dispatcherQueueController = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();
        }
    }
}
