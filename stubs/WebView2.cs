// Stand-in for the WebView2 runtime and its WinForms control, built only where the OS is not
// Windows. It is not a browser and renders nothing: it maps virtual hosts to folders, navigates to
// files that exist there, and carries the page's messages over standard input and output. Each
// line read is one message from the page; each message posted to the page is written as one line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
                CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) {
            Source = source;
            WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2 {
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Control owner;

        internal CoreWebView2(Control owner) {
            this.owner = owner;
            // The reader keeps the Console.In of its start, so a test that swaps it talks to its own view.
            new Thread(ReadPage) { IsBackground = true }.Start(Console.In);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // No page here can open a window, so nothing is ever raised.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
                CoreWebView2HostResourceAccessKind accessKind) {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs navigation = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel) return;
            Uri address = new Uri(uri);
            string folder;
            if (folders.TryGetValue(address.Host, out folder)
                    && File.Exists(Path.Combine(folder, address.LocalPath.TrimStart('/'))))
                Source = uri;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            Console.Out.WriteLine(webMessageAsJson);
        }

        private void ReadPage(object input) {
            string line;
            while ((line = ((TextReader)input).ReadLine()) != null && !owner.IsDisposed) {
                string json = line;
                owner.BeginInvoke((MethodInvoker)delegate {
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
                });
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; }

        // With nothing rendered, the background colour is all the control shows.
        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
