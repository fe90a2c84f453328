using System.Windows;

namespace DepthTransformer
{
    /// <summary>
    /// Shows how far the download of a new version has come.
    /// </summary>
    public partial class Upgrade : Window
    {
        public Upgrade()
        {
            InitializeComponent();
        }

        /// <summary>
        /// percent is the downloaded share (0 to 1); downloaded and total are formatted sizes.
        /// </summary>
        public void updateProgress(float percent, string downloaded, string total)
        {
            DownloadProgress.Value = percent;
            DownloadText.Text = $"{downloaded} / {total} ({(int)(percent * 100)}%)";
        }
    }
}
