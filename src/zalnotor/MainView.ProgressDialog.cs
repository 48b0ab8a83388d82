using zalnotor.Utils;

namespace zalnotor
{
	partial class MainView
	{
		// The app's own progress dialog: a message (Lang key) and, with a bar, n of total.
		// It may be driven from any thread; the view work runs on the UI thread, in call order.
		internal class ProgressDialog
		{
			Android.App.ProgressDialog dialog = null;
			string message = string.Empty;
			int progress = 0;
			int total = 0;

			internal void SetTextAction(string key)
			{
				string text = Lang.Text (key);
				MainView._this.RunOnUiThread (() => {
					message = text;
					if (dialog != null)
						dialog.SetMessage (message);
				});
			}

			internal void Show(bool bar)
			{
				MainView._this.RunOnUiThread (() => {
					if (dialog != null)
						dialog.Dismiss ();
					dialog = new Android.App.ProgressDialog (MainView._this);
					dialog.SetProgressStyle (bar ? Android.App.ProgressDialogStyle.Horizontal : Android.App.ProgressDialogStyle.Spinner);
					dialog.SetMessage (message);
					dialog.SetCancelable (false);
					dialog.Max = total;
					dialog.Progress = progress;
					dialog.Show ();
				});
			}

			internal void SetProgress(int n, int total)
			{
				MainView._this.RunOnUiThread (() => {
					this.progress = n;
					this.total = total;
					if (dialog != null) {
						dialog.Max = total;
						dialog.Progress = n;
					}
				});
			}

			internal void Hide()
			{
				MainView._this.RunOnUiThread (() => {
					if (dialog != null) {
						dialog.Dismiss ();
						dialog = null;
					}
				});
			}
		}
	}
}
