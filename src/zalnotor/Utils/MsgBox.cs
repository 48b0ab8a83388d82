/*
 * Shows a modal Android alert dialog and returns the pressed button, as a result value, to the
 * calling thread. Show translates the text and title through Lang.Text and builds an AlertDialog
 * on MainView._this with buttons chosen by the MsgBoxButton value. It then posts the dialog to the
 * main thread and polls a local result until a button handler sets it.
 */
using Android.App;
using Android.Content;
using System.Threading;

namespace zalnotor.Utils
{
    internal sealed class MsgBox
    {
        internal enum MsgBoxButton
        {
            Ok          = 1,
            Close       = 2,
            OkCancel    = 3,
            OkClose     = 4, //replaces cancel for 'Close'
            YesNo       = 5,
            YesNoCancel = 6,
            RetryCancel = 7,
            ContinueCancel   = 8,
            Retry            = 9 
        }

         internal enum MsgBoxResult
         {
            None        = 0,
            Ok          = 1,
            Close       = 2,
            Cancel      = 3,
            Yes         = 4,
            No          = 5,
            Abort       = 6,
            Retry       = 7,
            Ingnore     = 8
         }

        public MsgBox()
        {
        }

        //INTERFAZ PRINCIPAL/////////////////////////////////////////////////////////////
        internal static MsgBoxResult Show(string text, string title = "", MsgBoxButton buttons = MsgBoxButton.Ok)
        {
            // None also marks "not yet answered" for the wait loop below, so no button handler may
            // set it.
            MsgBoxResult res = MsgBoxResult.None;
            try
            {
                string Text = Lang.Text(text);
                string Title = string.Empty;
                if (!string.IsNullOrEmpty(title))
                {
                    Title = Lang.Text(title);
                }
                else
                {
                    // An empty title falls back to the application name, which is not translated.
                    Title = Program.APP_NAME;
                }

                {
                    var alert = new AlertDialog.Builder(MainView._this);
                    alert.SetTitle(Title);
                    alert.SetMessage(Text);
                    // Not cancelable, so the dialog cannot close without a button setting a
                    // result, which the wait loop depends on.
                    alert.SetCancelable(false);

                    switch (buttons)
                    {
                        case MsgBoxButton.OkCancel:
                        case MsgBoxButton.OkClose:
                        case MsgBoxButton.ContinueCancel:

                            // OkCancel, OkClose and ContinueCancel share the Accept and Cancel
                            // labels. Only OkClose maps the negative button to Close.
                            alert.SetPositiveButton(Lang.Text("AcceptKey"), (sender, e) => { res = MsgBoxResult.Ok; });
                            alert.SetNegativeButton(Lang.Text("CancelKey"), (sender, e) => 
                            {
                                if (buttons == MsgBoxButton.OkClose)
                                {
                                    res = MsgBoxResult.Close; 
                                }
                                else
                                {
                                    res = MsgBoxResult.Cancel; 
                                }
                            });
                            break;

                        case MsgBoxButton.YesNo:
                            alert.SetPositiveButton(Lang.Text("YesKey"), (sender, e) => { res = MsgBoxResult.Yes; });
                            alert.SetNegativeButton(Lang.Text("NoKey"), (sender, e) => { res = MsgBoxResult.No; });
                            break;

                        case MsgBoxButton.YesNoCancel:
                            alert.SetPositiveButton(Lang.Text("YesKey"), (sender, e) => { res = MsgBoxResult.Yes; });
                            // An Android dialog holds one button per positive, negative and
                            // neutral role, so No takes the neutral slot to fit three buttons.
                            alert.SetNeutralButton(Lang.Text("NoKey"), (sender, e) => { res = MsgBoxResult.No; });
                            alert.SetNegativeButton(Lang.Text("CancelKey"), (sender, e) => { res = MsgBoxResult.Cancel; });
                            break;

                        case MsgBoxButton.RetryCancel:
                            alert.SetPositiveButton(Lang.Text("RetryKey"), (sender, e) => { res = MsgBoxResult.Retry; });
                            alert.SetNegativeButton(Lang.Text("CancelKey"), (sender, e) => { res = MsgBoxResult.Cancel; });

                            break;

                        // Ok, Close and Retry show a single Accept button. The result still
                        // follows the requested kind, so Retry returns Retry.
                        default: // Ok + close + retry
                            alert.SetPositiveButton(Lang.Text("AcceptKey"), (sender, e) => 
                            {
                                if (buttons == MsgBoxButton.Close)
                                {
                                    res = MsgBoxResult.Close; 
                                }
                                else if (buttons == MsgBoxButton.Retry)
                                {
                                    res = MsgBoxResult.Retry; 
                                }
                                else
                                {
                                    res = MsgBoxResult.Ok; 
                                }
                            });
                            break;
                    } //switch

                    // The dialog is shown on the UI thread. The button handlers also run there, so
                    // Show must be called from another thread or the loop below would never end.
                    MainView._this.InvokeOnMainThread(() =>
                    {
                        alert.Show();
                    });
                }


                // Polls every 10 ms until a handler writes res. If an exception occurs earlier,
                // the catch skips the loop and None is returned.
                while (res == MsgBoxResult.None)
                {
                    Thread.Sleep(10);
                }
            }
            catch
            {
            }

            return res;
        }


    } //class
} //namespace
