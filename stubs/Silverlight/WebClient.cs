// Stand-in for Silverlight's System.Net.WebClient, on HttpClient: addresses start from the plug-in's site.
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace System.Net
{
    /// <summary>
    /// Downloads go through one shared HttpClient, resolved against the plug-in's site, and report
    /// progress after each buffer; unlike Silverlight's WebClient, a second download while one is
    /// running is not refused with NotSupportedException, and reading Result after a failure throws
    /// AggregateException rather than TargetInvocationException.
    /// </summary>
    public delegate void DownloadProgressChangedEventHandler(object sender, DownloadProgressChangedEventArgs e);

    public delegate void DownloadStringCompletedEventHandler(object sender, DownloadStringCompletedEventArgs e);

    public delegate void OpenReadCompletedEventHandler(object sender, OpenReadCompletedEventArgs e);

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        internal DownloadProgressChangedEventArgs(int progressPercentage) { ProgressPercentage = progressPercentage; }

        public int ProgressPercentage { get; }
    }

    public class CompletedEventArgs<T> : EventArgs
    {
        private readonly Task<T> download;

        internal CompletedEventArgs(Task<T> download) { this.download = download; }

        public bool Cancelled { get { return download.IsCanceled; } }
        public T Result { get { return download.Result; } }
    }

    public class DownloadStringCompletedEventArgs : CompletedEventArgs<string>
    {
        internal DownloadStringCompletedEventArgs(Task<string> download) : base(download) { }
    }

    public class OpenReadCompletedEventArgs : CompletedEventArgs<Stream>
    {
        internal OpenReadCompletedEventArgs(Task<Stream> download) : base(download) { }
    }

    public class WebClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private CancellationTokenSource cancel;

        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public bool IsBusy { get { return cancel != null; } }
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        public event DownloadStringCompletedEventHandler DownloadStringCompleted;
        public event OpenReadCompletedEventHandler OpenReadCompleted;

        public void CancelAsync() { cancel?.Cancel(); }

        public void DownloadStringAsync(Uri address) { Complete(ReadString(address), download => DownloadStringCompleted?.Invoke(this, new DownloadStringCompletedEventArgs(download))); }

        public void OpenReadAsync(Uri address) { Complete(Read(address), download => OpenReadCompleted?.Invoke(this, new OpenReadCompletedEventArgs(download))); }

        private async Task<string> ReadString(Uri address) { return new StreamReader(await Read(address), Encoding).ReadToEnd(); }

        private async Task<Stream> Read(Uri address)
        {
            CancellationToken token = (cancel = new CancellationTokenSource()).Token;
            using HttpResponseMessage response = await Http.GetAsync(new Uri(Plugin.Site, address), HttpCompletionOption.ResponseHeadersRead, token);
            Stream body = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(token);
            MemoryStream result = new MemoryStream();
            byte[] buffer = new byte[16384];
            int count;
            while ((count = await body.ReadAsync(buffer, token)) > 0)
            {
                result.Write(buffer, 0, count);
                DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs((int)(100 * result.Length / response.Content.Headers.ContentLength)));
            }
            result.Position = 0;
            return result;
        }

        private async void Complete<T>(Task<T> download, Action<Task<T>> completed)
        {
            await Task.WhenAny(download);
            cancel = null;
            completed(download);
        }
    }
}
