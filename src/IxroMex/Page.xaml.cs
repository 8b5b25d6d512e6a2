/*
 * Shows four WebClient download demos, each started by a button and using relative URIs. A text
 * file is shown in a text block, an image in an image control, a video goes to a media element
 * with progress and cancel, and a zip package has two named entries pulled out and shown. The
 * video uses one shared client so its Cancel button can reach the running request. The other
 * downloads make a new client on each click.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

namespace IxroMex
{
    public partial class Page : UserControl
    {
        /// <summary>
        /// Shared between VideoButton_Click and CancelButton_Click so that IsBusy and CancelAsync
        /// refer to the same request; it is only assigned in Page_Loaded.
        /// </summary>
        private WebClient videoclient;

        public Page()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(Page_Loaded);
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            XmlButton.Click += new RoutedEventHandler(XmlButton_Click);
             ImageButton.Click += new RoutedEventHandler(ImageButton_Click);
            VideoButton.Click += new RoutedEventHandler(VideoButton_Click);
            CancelButton.Click += new RoutedEventHandler(CancelButton_Click);
            videoclient = new WebClient();
            PackageButton.Click += new RoutedEventHandler(PackageButton_Click);
        }
        private void XmlButton_Click(object sender, RoutedEventArgs e)
        {
            WebClient xmlclient = new WebClient();
            xmlclient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(xmlclient_DownloadStringCompleted);
            xmlclient.Encoding = System.Text.Encoding.UTF8;
            // The address comes from the text box; an absolute or malformed address makes the Uri
            // constructor throw here.
            xmlclient.DownloadStringAsync(new Uri(StringUrl.Text, UriKind.Relative));
        }
        private void xmlclient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Result rethrows if the download failed, so this handler assumes it succeeded.
            StringResult.Text = e.Result;
        }
        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            WebClient imgclient = new WebClient();
            imgclient.OpenReadCompleted += new OpenReadCompletedEventHandler(imgclient_OpenReadCompleted);
            imgclient.OpenReadAsync(new Uri(ImageUrl.Text, UriKind.Relative));
        }
        private void imgclient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
            img.SetSource(e.Result);

            this.ImageResult.Source = img;
        }
        private void VideoButton_Click(object sender, RoutedEventArgs e)
        {
            // A WebClient runs one request at a time, so a click during a video download does
            // nothing.
            if (!videoclient.IsBusy)
            {
                CancelButton.IsEnabled = true;
                VideoButton.IsEnabled = false;
                // Removing before adding keeps exactly one copy of each handler after repeated
                // clicks; removal works with a new delegate because delegates compare equal by
                // target and method.
                videoclient.OpenReadCompleted -= new OpenReadCompletedEventHandler(videoclient_OpenReadCompleted);
                videoclient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(videoclient_DownloadProgressChanged);
                videoclient.OpenReadCompleted += new OpenReadCompletedEventHandler(videoclient_OpenReadCompleted);
                videoclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(videoclient_DownloadProgressChanged);
                this.VideoProgress.Value = 0;
                videoclient.OpenReadAsync(new Uri("halo3.wmv", UriKind.Relative));
            }
        }
        private void videoclient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100 as bytes arrive.
            this.VideoProgress.Value = e.ProgressPercentage;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (videoclient.IsBusy)
            {
                // After cancelling, the completion event still fires with Cancelled set, so the
                // buttons and progress bar are reset here instead.
                videoclient.CancelAsync();
                CancelButton.IsEnabled = false;        
                VideoButton.IsEnabled = true;
                this.VideoProgress.Value = 0;
            }
        }
        private void videoclient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // A cancelled read leaves the UI as CancelButton_Click already set it.
            if (!e.Cancelled)
            {
                CancelButton.IsEnabled = false;
                VideoButton.IsEnabled = true;
                this.VideoResult.SetSource(e.Result);
            }
        }
        private void PackageButton_Click(object sender, RoutedEventArgs e)
        {
            
            // Each click makes its own client, so overlapping package downloads all write to the
            // same progress bar.
            WebClient pkgclient = new WebClient();
            pkgclient.OpenReadCompleted += new OpenReadCompletedEventHandler(pkgclient_OpenReadCompleted); 
            pkgclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(pkgclient_DownloadProgressChanged);
            this.PackageProgress.Value = 0;
            pkgclient.OpenReadAsync(new Uri("Package.zip", UriKind.Relative));
        }
        private void pkgclient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            this.PackageProgress.Value = e.ProgressPercentage;
        }
        private void pkgclient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                // Wraps the downloaded zip stream so that GetResourceStream can read its entries
                // by path; the content type is left null.
                StreamResourceInfo resourceStreamInfo = new StreamResourceInfo(e.Result, null);
                string name = "IMG_5011.JPG";
                StreamResourceInfo sr = Application.GetResourceStream(resourceStreamInfo, new Uri(name, UriKind.Relative));
                System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
                img.SetSource(sr.Stream);
                this.PackageResult.Source = img;
                name = "halo3.wmv";
                // The same package wrapper is reused to pull a second entry, the video, from the
                // archive.
                StreamResourceInfo sr2 = Application.GetResourceStream(resourceStreamInfo, new Uri(name, UriKind.Relative));
                this.PackageResult2.SetSource(sr2.Stream);
            }
        }
    }
}
