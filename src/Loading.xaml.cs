/*
 * Code-behind for a window that only loads its XAML content.
 */
using System.Windows;

namespace DepthTransformer
{
    public partial class Loading : Window
    {
        public Loading()
        {
            InitializeComponent();
        }
    }
}
