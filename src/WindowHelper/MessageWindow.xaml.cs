using System.Windows;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// A small window with a title, a text and a button that closes it.
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the message without waiting for it to be closed. owner may be null.
        /// </summary>
        public static void ShowMessage(string title, string content, Window owner)
        {
            var window = new MessageWindow { Title = title, Owner = owner };
            window.ContentText.Text = content;
            window.Show();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
