/*
 * Builds an alert dialog with an OK button and an optional Cancel button, then shows it as soon as
 * it is constructed. Missing titles become "OK" and "Cancel", and missing handlers become empty
 * lambdas. The buttons therefore always appear and close the dialog. ShowDialog and DismissDialog
 * reuse the same Dialog instance.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using System;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics.Drawables;
using Android.Views;

namespace WelriRia.Controls
{
    public class CustomAlertDialog
    {
        protected Dialog Dialog;
        protected AlertDialog.Builder Alert;

        public CustomAlertDialog(Activity activity, string title, string message, bool withCancel = true,
            EventHandler<DialogClickEventArgs> okHandler = null, EventHandler<DialogClickEventArgs> cancelHandler = null,
            string okTitle = null, string cancelTitle = null)
        {
            Alert = new AlertDialog.Builder(activity);
            Alert.SetTitle(title);

            Alert.SetMessage(message);
            Alert.SetPositiveButton(okTitle  ?? "OK", okHandler ?? ((s, a) => { }));

            if (withCancel)
            {
                Alert.SetNegativeButton(cancelTitle ?? "Cancel", cancelHandler ?? ((s, a) => { }));
            }
            Dialog = Alert.Create();
            Dialog.Show();
        }

        public void ShowDialog()
        {
            Dialog.Show();
        }
        public void DismissDialog()
        {
            Dialog.Dismiss();
        }

    }
}
