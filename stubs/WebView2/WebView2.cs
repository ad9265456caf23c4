// Stand-in for the WebView2 runtime (the Edge renderer), which these machines lack: only the members
// MainWindow calls. Navigate fetches the page over HTTP and shows its address and text, a button for
// each element whose onclick is chrome.webview.postMessage(<JSON>), and a link for each
// target="_blank" link. Nothing more of HTML or script.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores both folder arguments and returns a task that is already complete,
        /// whereas WebView2 uses them to find the browser runtime and the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserFolder, string? userDataFolder) => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        int navigations;

        internal CoreWebView2(Control view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public async void Navigate(string uri)
        {
            var navigation = ++navigations;
            string page;
            try { page = await new WebClient { Encoding = Encoding.UTF8 }.DownloadStringTaskAsync(uri); }
            catch (WebException e) { page = e.Message; }
            if (navigation != navigations) return;
            view.Controls.Clear();
            view.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, Text = uri });
            view.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, MaximumSize = new(view.Width - 20, 0),
                Text = WebUtility.HtmlDecode(Regex.Replace(page, @"<[^>]*>|\s+", " ")).Trim() });
            foreach (Match tag in Regex.Matches(page, @"<\w+([^>]*)>([^<]*)"))
            {
                var attributes = tag.Groups[1].Value;
                var text = WebUtility.HtmlDecode(tag.Groups[2].Value.Trim());
                var message = Regex.Match(attributes, @"onclick=(""|')chrome\.webview\.postMessage\((.*?)\)\1");
                var link = Regex.Match(attributes, @"href=(""|')(.*?)\1");
                if (message.Success)
                {
                    var json = WebUtility.HtmlDecode(message.Groups[2].Value);
                    var button = new Button { AutoSize = true, Text = text };
                    button.Click += (_, _) => WebMessageReceived?.Invoke(this, new(json));
                    view.Controls.Add(button);
                }
                else if (link.Success && Regex.IsMatch(attributes, @"target=(""|')_blank\1"))
                {
                    var href = WebUtility.HtmlDecode(link.Groups[2].Value);
                    var label = new LinkLabel { AutoSize = true, Text = text };
                    // This stub never reads Handled, so no window ever opens. WebView2 opens a new
                    // window itself when the handler leaves Handled false.
                    label.LinkClicked += (_, _) => NewWindowRequested?.Invoke(this, new(href));
                    view.Controls.Add(label);
                }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : FlowLayoutPanel
    {
        public WebView2()
        {
            FlowDirection = FlowDirection.TopDown;
            AutoScroll = true;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Each call here builds a new CoreWebView2 at once and ignores the environment.
            // WebView2 starts the browser process asynchronously and keeps the CoreWebView2 it has
            // already created.
            CoreWebView2 = new(this);
            return Task.CompletedTask;
        }
    }
}
