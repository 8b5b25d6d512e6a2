// What Silverlight's build generates from App.xaml and Page.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace IxroMex
{
    public partial class App
    {
        private void InitializeComponent() { Application.LoadComponent(this, new Uri("/IxroMex;component/App.xaml", UriKind.Relative)); }
    }

    public partial class Page
    {
        internal Button XmlButton, ImageButton, VideoButton, CancelButton, PackageButton;
        internal TextBlock StringUrl, ImageUrl;
        internal TextBox StringResult;
        internal ProgressBar VideoProgress, PackageProgress;
        internal Image ImageResult, PackageResult;
        internal MediaElement VideoResult, PackageResult2;

        private void InitializeComponent() { Application.LoadComponent(this, new Uri("/IxroMex;component/Page.xaml", UriKind.Relative)); }
    }
}
