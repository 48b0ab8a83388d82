/*
 * Android activity that shows a document or page in a WebView. OnCreate reads the url extra, sets
 * up the WebView and opens a progress dialog that the client's finish or error event closes.
 * OnStart loads the page once: course-manual links are first resolved through a server request,
 * and PDF-like links go through the Google Docs viewer. MainView's viewingPdf flag is set on
 * creation and cleared on back.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Util;
using Android.Net;

using Console = System.Console;

namespace zalnotor
{
    /// <summary>
    /// The activity handles the listed configuration changes itself instead of being recreated, so
    /// rotation or keyboard changes don't rerun OnCreate or reload the page.
    /// </summary>
    [Activity(Label = "Zalnotor", ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    class PdfViewActivity : Activity
    {
        /// <summary>
        /// Whichever load event fires first dismisses the dialog and sets this to null, so later
        /// events skip the dismissal.
        /// </summary>
        private ProgressDialog progressDialog;
        private WebView webView;
        private string loadUrl;
        /// <summary>
        /// Set by the first OnStart; later starts return early.
        /// </summary>
        private bool started;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Set before anything else and cleared in OnBackPressed, so MainView sees the viewer
            // as open while it is shown.
            MainView._this.viewingPdf = true;
            base.OnCreate(savedInstanceState);

            // Allows network calls on the UI thread (the manual URL download in OnStart runs on a
            // worker thread).
            StrictMode.ThreadPolicy policy = new StrictMode.ThreadPolicy.Builder().PermitAll().Build();
            StrictMode.SetThreadPolicy(policy);

            // OnStart lowercases this value on the worker thread, so the intent is expected to
            // carry a url extra.
            this.loadUrl = Intent.GetStringExtra("url");

            SetContentView(Resource.Layout.PdfView);
            webView = (WebView)FindViewById(Resource.Id.webView1);
            webView.SetBackgroundColor(Color.White);
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.SetSupportZoom(true);
            webView.Settings.BuiltInZoomControls = true;
            webView.Settings.DisplayZoomControls = false;

            WViewClient webviewClient = new WViewClient();
            webviewClient.LoadFinished += (sender, e) =>
            {
                if (progressDialog != null)
                {
                    progressDialog.Dismiss();
                    progressDialog = null;
                }
            };
            webviewClient.LoadError += (sender, e) => {
                if (progressDialog != null)
                {
                    progressDialog.Dismiss();
                    progressDialog = null;
                }
                // In the shown client, LoadError is raised with ErrorEventArgs, so this cast
                // yields the "(code) - description" text.
                string error = "Web page failed to load: " + (e as WViewClient.ErrorEventArgs).error;
                Logging.LogEvent.Log.Error(error);
                zalnotor.Utils.MsgBox.Show(error, "Browser Error", zalnotor.Utils.MsgBox.MsgBoxButton.Ok);
            };

            webView.SetWebViewClient(webviewClient);
            // Indeterminate dialog with an empty title and the localized loading text.
            progressDialog = ProgressDialog.Show(this, string.Empty,
                                                      Utils.Idiomas.Cadena("Cargando") + "...   ", true);
        }


        protected override void OnStart()
        {
            base.OnStart();
            // The document is loaded once; coming back to the viewer keeps the page and its position.
            if (started) {
                return;
            }
            started = true;

            string lu = this.loadUrl;

            // The manual lookup runs on a worker thread, so a slow server doesn't freeze the screen; the page is
            // loaded on the UI thread.
            System.Threading.Tasks.Task.Run(() => {
                // A course-manual link doesn't point at the document itself. The server is asked
                // for the real address by swapping in getcoursemanualurl.rails, and the response
                // body becomes the URL to load; for example, a link ending in
                // getcoursemanual.rails?id=5 is fetched as getcoursemanualurl.rails?id=5.
                if(lu.ToLower().Contains("getcoursemanual.rails")) {
                    try
                    {
                        using (var webClient = new System.Net.WebClient())
                        {
                            webClient.Proxy = MainView.Proxy;
                            lu = webClient.DownloadString(this.loadUrl.Replace("getcoursemanual.rails", "getcoursemanualurl.rails"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure lu keeps the original link, which is then loaded as is.
                        Console.WriteLine("Download error: " + ex.Message);
                    }
                }

                RunOnUiThread(() => {
                    // The test uses the original loadUrl, not lu, so a resolved course-manual
                    // address always goes through the viewer, even when it doesn't end in .pdf.
                    if (this.loadUrl.ToLower().EndsWith(".pdf") || this.loadUrl.ToLower().Contains("getsyllabus.rails") || this.loadUrl.ToLower().Contains("getcoursesyllabus.rails") || this.loadUrl.ToLower().Contains("dexwayguide.rails") || this.loadUrl.ToLower().Contains("getmanual.rails") || this.loadUrl.ToLower().Contains("getcoursemanual.rails") || this.loadUrl.ToLower().Contains("getcertificate.rails") || this.loadUrl.ToLower().Contains("getpdf.rails")) {
                        // The target is percent-encoded so that its own ? and & stay inside the
                        // viewer's url parameter.
                        webView.LoadUrl("https://docs.google.com/viewer?embedded=true&url=" + Android.Net.Uri.Encode(lu));
                    }
                    else {
                        webView.LoadUrl(lu);
                    }
                });
            });
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            switch (keyCode)
            {
                // Back goes to OnBackPressed and is reported as handled, so the flag is cleared on
                // this path.
                case Keycode.Back:
                    OnBackPressed();
                    return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        public override void OnBackPressed()
        {
            // Cleared before the activity finishes so MainView knows the viewer is closed.
            MainView._this.viewingPdf = false;
            base.OnBackPressed();
        }
    }
}
