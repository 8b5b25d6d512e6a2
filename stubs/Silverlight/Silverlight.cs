// Stand-in for the Silverlight 2 runtime and its browser plug-in: what IxroMex calls, with no drawing.
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// Runs the application without a browser: Plugin.Start loads the assembly and raises Startup
    /// on a dispatcher thread, and Plugin.Enter clicks a button field by name and lists each
    /// element field as text.
    /// </summary>
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs { }

    public class StartupEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class UIElement
    {
        public event RoutedEventHandler Loaded;

        internal void OnLoaded() { Loaded?.Invoke(this, new RoutedEventArgs()); }
    }

    public class Application
    {
        internal const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public Application() { Current = this; }

        public static Application Current { get; private set; }
        /// <summary>
        /// Raises Loaded at once on every set and accepts later sets, unlike Silverlight, where
        /// RootVisual can be set only once.
        /// </summary>
        public UIElement RootVisual { get; set { field = value; value.OnLoaded(); } }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void OnStartup() { Startup?.Invoke(this, new StartupEventArgs()); }

        internal bool Handles(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = exception };
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            // Reads the XAML from an embedded resource and only creates elements whose names match
            // stub types, sets attributes that match properties and fills named fields; unlike
            // Silverlight, the elements are not joined into a tree.
            Stream xaml = component.GetType().Assembly.GetManifestResourceStream(resourceLocator.OriginalString.Replace(";component/", ".")[1..]);
            foreach (XElement node in XDocument.Load(xaml).Root.Descendants())
            {
                Type type = typeof(Application).Assembly.GetTypes().FirstOrDefault(t => t.Name == node.Name.LocalName);
                if (type == null)
                {
                    continue;
                }
                object element = Activator.CreateInstance(type);
                foreach (XAttribute attribute in node.Attributes())
                {
                    PropertyInfo property = type.GetProperty(attribute.Name.LocalName);
                    property?.SetValue(element, Convert.ChangeType(attribute.Value, property.PropertyType));
                    if (attribute.Name.LocalName == "Name")
                    {
                        component.GetType().GetField(attribute.Value, Fields)?.SetValue(component, element);
                    }
                }
            }
        }

        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            ZipArchiveEntry entry = new ZipArchive(zipPackageStreamResourceInfo.Stream).GetEntry(uriResource.OriginalString);
            MemoryStream stream = new MemoryStream();
            entry?.Open().CopyTo(stream);
            stream.Position = 0;
            return entry == null ? null : new StreamResourceInfo(stream, null);
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    // The UI thread's queue, and its SynchronizationContext, so that awaited downloads come back to it.
    public class Dispatcher : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher() { new Thread(Run) { IsBackground = true }.Start(); }

        public void BeginInvoke(Action a) { queue.Add(a); }

        public override void Post(SendOrPostCallback d, object state) { queue.Add(() => d(state)); }

        public override void Send(SendOrPostCallback d, object state)
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            Post(d, state);
            queue.Add(done.Set);
            done.Wait();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception exception) when (Application.Current.Handles(exception))
                {
                }
            }
        }
    }

    public static class Plugin
    {
        internal static Uri Site { get; private set; }

        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.Write(Enter(line));
            }
        }

        public static void Start(string application, string site)
        {
            Site = new Uri(site);
            Type type = Assembly.LoadFrom(application).GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            Deployment.Current.Dispatcher.Send(_ => ((Application)Activator.CreateInstance(type)).OnStartup(), null);
        }

        public static string Enter(string line)
        {
            string listing = null;
            Deployment.Current.Dispatcher.Send(_ =>
            {
                UIElement page = Application.Current.RootVisual;
                (page.GetType().GetField(line, Application.Fields)?.GetValue(page) as Button)?.OnClick();
                listing = string.Concat(page.GetType().GetFields(Application.Fields).Where(f => f.GetValue(page) is UIElement).Select(f => f.Name + ": " + f.GetValue(page) + "\n"));
            }, null);
            return listing;
        }
    }
}

namespace System.Windows.Controls
{
    public class UserControl : UIElement { }

    public class TextBlock : UIElement
    {
        public string Text { get; set; }

        public override string ToString() { return Text; }
    }

    public class TextBox : TextBlock { }

    public class Button : UIElement
    {
        public bool IsEnabled { get; set; } = true;
        public event RoutedEventHandler Click;

        /// <summary>
        /// Public here so that callers can simulate a click; in Silverlight, OnClick is protected.
        /// </summary>
        public void OnClick()
        {
            if (IsEnabled)
            {
                Click?.Invoke(this, new RoutedEventArgs());
            }
        }

        public override string ToString() { return IsEnabled ? "enabled" : "disabled"; }
    }

    public class ProgressBar : UIElement
    {
        public double Value { get; set; }

        public override string ToString() { return Value.ToString(); }
    }

    public class Image : UIElement
    {
        public Media.ImageSource Source { get; set; }

        public override string ToString() { return Source?.ToString(); }
    }

    public class MediaElement : UIElement
    {
        public Stream Stream { get; private set; }

        public void SetSource(Stream stream) { Stream = stream; }

        public override string ToString() { return Stream == null ? null : Stream.Length + " bytes"; }
    }
}

namespace System.Windows.Media
{
    public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Stream Stream { get; private set; }

        public void SetSource(Stream stream) { Stream = stream; }

        public override string ToString() { return Stream.Length + " bytes"; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The content type is dropped; Silverlight keeps it in ContentType.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; }

        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        /// <summary>
        /// Writes the script to standard error instead of running it in the page, as Silverlight
        /// does.
        /// </summary>
        public void Eval(string code) { Console.Error.WriteLine(code); }
    }
}
