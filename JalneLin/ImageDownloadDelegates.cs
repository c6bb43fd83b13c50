using System;
using System.Windows.Media.Imaging;

namespace JalneLin
{
    /// <summary>
    /// Handles a cover that DownloadCoverAsync has downloaded for the release.
    /// </summary>
    public delegate void ImageDownloadCompleted(BitmapImage image, Release release);

    /// <summary>
    /// Handles the error with which DownloadCoverAsync failed for the release.
    /// </summary>
    public delegate void ImageDownloadFailed(Exception error, Release release);
}
