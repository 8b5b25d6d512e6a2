/*
 * Drives the IxroMex page through the Silverlight stub against a local HTTP server and checks what
 * each button leaves on the page. The static constructor starts a listener that serves files from
 * the web project folder, starts the plug-in against it and keeps the first element listing. Tests
 * click buttons either through Plugin.Enter or inside Until, which runs a check on the dispatcher
 * thread and polls it for up to ten seconds. Swapping the served folder makes every request answer
 * 404.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Xunit;

namespace IxroMex.Tests
{
    public class PageTests
    {
        /// <summary>
        /// Five levels up from the test binaries, into the web project whose files are both served
        /// and compared with downloads.
        /// </summary>
        private static readonly string Site = Path.Combine(AppContext.BaseDirectory, "../../../../../src/IxroMex.Web/");
        private static readonly string Started;
        /// <summary>
        /// Read by the listener thread on each request; one test points it at a folder that does
        /// not exist, so that downloads fail, and then sets it back.
        /// </summary>
        private static string served = Site;

        static PageTests()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8765/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string file = served + context.Request.Url.AbsolutePath;
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : [], false);
                }
            }) { IsBackground = true }.Start();
            Plugin.Start(typeof(App).Assembly.Location, "http://127.0.0.1:8765/");
            // An empty name matches no field, so nothing is clicked and only the listing right
            // after startup comes back.
            Started = Plugin.Enter("");
        }

        private static void Until(Func<Page, bool> step)
        {
            // SpinUntil keeps calling the check until it returns true or 10000 ms pass, and the
            // assert fails on a timeout.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                bool held = false;
                // Send blocks until the step has run on the dispatcher thread, so the step reads
                // and changes the page on the same thread as the page's own handlers.
                Deployment.Current.Dispatcher.Send(_ => held = step((Page)Application.Current.RootVisual), null);
                return held;
            }, 10000));
        }

        private static bool Holds(Stream stream, string file)
        {
            // Downloads come back as MemoryStreams; anything else, including null before a
            // download ends, counts as not yet held.
            return stream is MemoryStream memory && memory.ToArray().SequenceEqual(File.ReadAllBytes(Site + file));
        }

        [Fact]
        public void StartShowsThePageThatPageXamlDescribes()
        {
            Assert.Equal("XmlButton: enabled\nImageButton: enabled\nVideoButton: enabled\nCancelButton: disabled\nPackageButton: enabled\n"
                + "StringUrl: Data.xml\nImageUrl: IMG_5011.JPG\nStringResult: \nVideoProgress: 0\nPackageProgress: 0\n"
                + "ImageResult: \nPackageResult: \nVideoResult: \nPackageResult2: \n", Started);
        }

        [Fact]
        public void StringTabDownloadsDataXmlAsUtf8()
        {
            Plugin.Enter("XmlButton");
            Until(page => page.StringResult.Text == File.ReadAllText(Site + "Data.xml"));
        }

        [Fact]
        public void ImageTabDownloadsTheImage()
        {
            Plugin.Enter("ImageButton");
            Until(page => Holds((page.ImageResult.Source as BitmapImage)?.Stream, "IMG_5011.JPG"));
        }

        [Fact]
        public void CancelTabStopsTheVideoAndALaterDownloadEnds()
        {
            // Clicking and cancelling inside one dispatcher step lets the cancel arrive before the
            // download can finish; repeated until the video button is idle again with no progress.
            Until(page =>
            {
                page.VideoButton.OnClick();
                page.CancelButton.OnClick();
                return page.VideoButton.IsEnabled && !page.CancelButton.IsEnabled && page.VideoProgress.Value == 0;
            });
            // A fresh click must disable the video button while no result has arrived yet.
            Until(page =>
            {
                page.VideoButton.OnClick();
                return !page.VideoButton.IsEnabled && page.VideoResult.Stream == null;
            });
            Until(page => page.VideoProgress.Value == 100 && Holds(page.VideoResult.Stream, "halo3.wmv"));
            // Every request now gets 404, so this video download fails, and the buttons must still
            // return to their idle states.
            served = Site + "Missing/";
            Plugin.Enter("VideoButton");
            Until(page => page.VideoButton.IsEnabled && !page.CancelButton.IsEnabled);
            served = Site;
        }

        [Fact]
        public void PackageTabTakesTheImageAndTheVideoOutOfTheZip()
        {
            Plugin.Enter("PackageButton");
            Until(page => page.PackageProgress.Value == 100 && Holds((page.PackageResult.Source as BitmapImage)?.Stream, "IMG_5011.JPG")
                && Holds(page.PackageResult2.Stream, "halo3.wmv"));
        }

        [Fact]
        public void AFailedDownloadReachesThePageAsAScriptError()
        {
            // The stub's HtmlWindow.Eval writes scripts to standard error, so capturing it shows
            // the script error that the page reports.
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            Until(page =>
            {
                // Setting the address, clicking and restoring it within one dispatcher step means
                // only this click asks for the missing file.
                page.StringUrl.Text = "Missing.xml";
                page.XmlButton.OnClick();
                page.StringUrl.Text = "Data.xml";
                return true;
            });
            Until(page => errors.ToString().Contains("throw new Error(\"Unhandled Error in Silverlight 2 Application ") && errors.ToString().Contains("404"));
            // Enter clicks and lists in one dispatcher step, so this checks the string button's
            // state right after a new click that follows the failure.
            Assert.Contains("XmlButton: enabled", Plugin.Enter("XmlButton"));
        }
    }
}
