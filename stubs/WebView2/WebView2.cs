/*
 * Stand-in for the WebView2 control and its browser runtime (NuGet package Microsoft.Web.WebView2),
 * used on builds outside Windows, where that runtime does not exist. It shows nothing and runs no
 * page: the page's side is played over the program's standard input and output, one UTF-8 line
 * each (protocol in README.md). Only the members that PicView calls are here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Completes at once; the core raises its events through this control.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are dropped here; the real options object keeps them as
        /// AdditionalBrowserArguments.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored here and no runtime is looked for; the real method
            // uses the browser and user data folders and fails with
            // WebView2RuntimeNotFoundException when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            // The reason phrase is dropped here, and the response's members are internal fields,
            // where the real class exposes Content, StatusCode, ReasonPhrase and Headers as public
            // properties.
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string Headers;
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
    }

    public enum CoreWebView2WebResourceContext
    {
        All
    }

    public enum CoreWebView2ProcessFailedKind
    {
        RenderProcessExited,
        RenderProcessUnresponsive
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    /// <summary>A file handed over with a message, as a dropped file is.</summary>
    public class CoreWebView2File
    {
        public string Path { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;

        public IReadOnlyList<object> AdditionalObjects { get; internal set; }

        public string TryGetWebMessageAsString()
        {
            return Message;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal Action OnComplete;

        public void Complete()
        {
            OnComplete();
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal Action<CoreWebView2WebResourceResponse> Respond;

        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        /// <summary>Holds the answer back until Complete is called.</summary>
        public CoreWebView2Deferral GetDeferral()
        {
            return Deferral = new CoreWebView2Deferral { OnComplete = delegate { Respond(Response); } };
        }
    }

    /// <summary>
    /// The browser's side. Input lines (the page) are handed to the control's UI thread; every
    /// output line is written at once.
    /// </summary>
    public class CoreWebView2
    {
        static readonly object OutputLock = new object();
        static readonly StreamWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        readonly Control owner;
        readonly List<string> filters = new List<string>();
        Thread reader;
        readonly Queue<string> pending = new Queue<string>();

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Declared for the callers; never raised here.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>A trailing * matches any rest of the address.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // The resource context is ignored here; the real control also matches requests by
            // their kind of resource.
            filters.Add(uri);
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Both navigation events are raised before Navigate returns and no page is loaded; the
            // real control raises them later, as the navigation goes on.
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Write("navigate " + uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            if (reader == null)
            {
                reader = new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" };
                reader.Start();
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Write(webMessageAsJson);
        }

        static void Write(string line)
        {
            lock (OutputLock) Output.WriteLine(line);
        }

        void ReadInput()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Mono may run calls posted from another thread out of order, so each call takes
                // the oldest line read.
                lock (pending) pending.Enqueue(line);
                try { owner.BeginInvoke(new Action(delegate { string next; lock (pending) next = pending.Dequeue(); OnInput(next); })); }
                catch (InvalidOperationException) { return; }   // the window is gone
            }
        }

        void OnInput(string line)
        {
            if (line.StartsWith("https://", StringComparison.Ordinal))
            {
                if (!filters.Exists(delegate(string f) { return f.EndsWith("*") ? line.StartsWith(f.Substring(0, f.Length - 1), StringComparison.Ordinal) : line == f; }))
                    return;
                var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = line }, Respond = Respond };
                WebResourceRequested?.Invoke(this, e);
                if (e.Deferral == null) Respond(e.Response);
                return;
            }
            // Text after a tab: the paths of files handed over with the message.
            string[] parts = line.Split('\t');
            var files = new List<object>();
            for (int i = 1; i < parts.Length; i++) files.Add(new CoreWebView2File { Path = parts[i] });
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = parts[0], AdditionalObjects = files });
        }

        /// <summary>Writes "response &lt;status&gt; &lt;Content-Type, or -&gt; &lt;body in base64&gt;".</summary>
        static void Respond(CoreWebView2WebResourceResponse r)
        {
            if (r == null) return;
            string type = "-";
            foreach (string h in (r.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)) type = h.Substring(13).Trim();
            var body = new MemoryStream();
            if (r.Content != null) r.Content.CopyTo(body);
            Write("response " + r.StatusCode + " " + type + " " + Convert.ToBase64String(body.ToArray()));
        }
    }
}
