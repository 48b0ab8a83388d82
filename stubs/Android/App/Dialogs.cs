// Stands in for the Android API (Android.App dialogs) on machines without the Android SDK: dialogs print what they show.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;

namespace Android.App
{
	public abstract class Dialog : Java.Lang.Object
	{
		internal bool Cancelable = true;

		public bool IsShowing { get; private set; }

		public void SetCancelable(bool flag)
		{
			Cancelable = flag;
		}

		public virtual void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Device.Open(this);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			Device.Close(this);
		}
	}

	public class AlertDialog : Dialog
	{
		readonly List<Button> buttons;

		AlertDialog(string title, string message, bool cancelable, List<Button> buttons)
		{
			Title = title;
			Message = message;
			Cancelable = cancelable;
			this.buttons = buttons;
		}

		public string Title { get; }

		public string Message { get; }

		// Button texts: positive, negative, neutral, those that were set.
		public IReadOnlyList<string> Buttons
		{
			get { return buttons.Select(b => b.Text).ToArray(); }
		}

		public override void Show()
		{
			if (IsShowing)
				return;
			base.Show();
			Log.Print("dialog: " + Title + ": " + Message + " [" + string.Join(" | ", Buttons) + "]");
		}

		internal bool Press(string button)
		{
			int index;
			Button pressed = buttons.FirstOrDefault(b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase));
			if (pressed == null && int.TryParse(button, out index) && index >= 1 && index <= buttons.Count)
				pressed = buttons[index - 1];
			if (pressed == null || !IsShowing)
				return false;
			// The dialog is closed before the button's handler runs, and the handler runs at once
			// on the caller's thread; Android runs the handler first and dismisses afterwards
			// through the UI thread's message queue.
			Dismiss();
			if (pressed.Handler != null)
				pressed.Handler(this, new DialogClickEventArgs(pressed.Which));
			return true;
		}

		sealed class Button
		{
			internal string Text;
			internal int Which;
			internal EventHandler<DialogClickEventArgs> Handler;
		}

		public class Builder
		{
			string title;
			string message;
			bool cancelable = true;
			readonly List<Button> buttons = new List<Button>();

			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				this.title = title;
				return this;
			}

			public Builder SetMessage(string message)
			{
				this.message = message;
				return this;
			}

			public Builder SetCancelable(bool cancelable)
			{
				this.cancelable = cancelable;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return SetButton(-1, text, handler);
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return SetButton(-2, text, handler);
			}

			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return SetButton(-3, text, handler);
			}

			Builder SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
			{
				buttons.RemoveAll(b => b.Which == which);
				buttons.Add(new Button { Text = text, Which = which, Handler = handler });
				return this;
			}

			public AlertDialog Show()
			{
				AlertDialog dialog = new AlertDialog(title, message, cancelable, buttons.OrderByDescending(b => b.Which).ToList());
				dialog.Show();
				return dialog;
			}
		}
	}

	public enum ProgressDialogStyle
	{
		Spinner = 0,
		Horizontal = 1
	}

	public class ProgressDialog : Dialog
	{
		string message;
		int progress;
		ProgressDialogStyle style = ProgressDialogStyle.Spinner;

		public ProgressDialog(Context context)
		{
		}

		public static ProgressDialog Show(Context context, string title, string message, bool indeterminate)
		{
			// The title and indeterminate arguments are ignored here, while Android shows the
			// title and sets the bar's mode.
			ProgressDialog dialog = new ProgressDialog(context);
			dialog.SetCancelable(false);
			dialog.SetMessage(message);
			dialog.Show();
			return dialog;
		}

		public int Max { get; set; }

		public int Progress
		{
			get { return progress; }
			set
			{
				if (value == progress)
					return;
				progress = value;
				if (IsShowing && style == ProgressDialogStyle.Horizontal)
					Log.Print("progress: " + message + " " + progress + "/" + Max);
			}
		}

		public void SetMessage(string message)
		{
			this.message = message;
			if (IsShowing)
				Log.Print("progress: " + message);
		}

		public void SetProgressStyle(ProgressDialogStyle style)
		{
			this.style = style;
		}

		// Show and Dismiss print once the dialog is open or closed, so whoever reads the line finds it so.
		public override void Show()
		{
			bool showing = IsShowing;
			base.Show();
			if (!showing)
				Log.Print("progress: " + message);
		}

		/// <summary>
		/// Hide dismisses the dialog and takes it off the device's list here; Android's hide only
		/// makes the window invisible and keeps the dialog for a later Show.
		/// </summary>
		public void Hide()
		{
			Dismiss();
		}

		public override void Dismiss()
		{
			bool showing = IsShowing;
			base.Dismiss();
			if (showing)
				Log.Print("progress: hidden");
		}
	}
}
