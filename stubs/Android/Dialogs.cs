// Stand-in for Xamarin.Android's Mono.Android (Android.App dialogs: Dialog, AlertDialog, ProgressDialog): only the members WelriRia calls.
// A shown dialog sits on its activity's window; the device reads it (title, message, buttons) and presses a button by its text.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.App;

enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

public class Dialog : Java.Lang.Object, IDialogInterface
{
    internal readonly Context Owner;
    internal readonly List<(string text, int which, EventHandler<DialogClickEventArgs> handler)> Buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();
    internal string Title;
    internal string Message;
    internal bool Cancelable = true;
    internal Action CancelAction;

    public Dialog(Context context) { Owner = context; }

    public bool IsShowing { get; private set; }

    public void SetCancelable(bool flag) => Cancelable = flag;
    /// <summary>
    /// Ignored: the setting is kept nowhere, while Android's dialog cancels on a touch outside its
    /// window when it is true.
    /// </summary>
    public void SetCanceledOnTouchOutside(bool cancel) { }

    internal void AddButton(string text, DialogButtonType which, EventHandler<DialogClickEventArgs> handler)
    {
        Buttons.RemoveAll(b => b.which == (int)which);
        Buttons.Add((text, (int)which, handler));
    }

    // Android adds the dialog's window with the activity's token: no activity, or a finished one, is a BadTokenException.
    public virtual void Show()
    {
        View.CheckUiThread();
        var activity = Owner as Activity;
        if (activity == null)
            throw new WindowManagerBadTokenException("Unable to add window -- token null is not for an application");
        if (activity.IsDestroyed || (activity.IsFinishing && !activity.Dialogs.Contains(this)))
            throw new WindowManagerBadTokenException("Unable to add window -- token " + activity.Token + " is not valid; is your activity running?");
        if (!activity.Dialogs.Contains(this)) activity.Dialogs.Add(this);
        IsShowing = true;
    }

    public void Hide() => IsShowing = false;

    public void Dismiss()
    {
        IsShowing = false;
        (Owner as Activity)?.Dialogs.Remove(this);
    }

    internal void Cancel()
    {
        Dismiss();
        CancelAction?.Invoke();
    }

    // A button press dismisses the dialog, then runs its handler, as Android's AlertController does.
    internal void Press(int index)
    {
        var b = Buttons[index];
        Dismiss();
        b.handler?.Invoke(this, new DialogClickEventArgs(b.which));
    }
}

public class AlertDialog : Dialog
{
    protected internal AlertDialog(Context context) : base(context) { }

    public void SetMessage(string message) => Message = message;

    public class Builder : Java.Lang.Object
    {
        readonly AlertDialog _dialog;

        public Builder(Context context) { _dialog = new AlertDialog(context); }

        public Builder SetTitle(string title) { _dialog.Title = title; return this; }
        public Builder SetMessage(string message) { _dialog.Message = message; return this; }
        public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }
        public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.AddButton(text, DialogButtonType.Positive, handler); return this; }
        public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.AddButton(text, DialogButtonType.Negative, handler); return this; }
        public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.AddButton(text, DialogButtonType.Neutral, handler); return this; }

        /// <summary>
        /// Each call returns the one dialog made when the builder was constructed, so later builder
        /// calls still change it; Android's Builder creates a new dialog on every create().
        /// </summary>
        public AlertDialog Create() => _dialog;

        public AlertDialog Show()
        {
            _dialog.Show();
            return _dialog;
        }
    }
}

public class ProgressDialog : AlertDialog
{
    public ProgressDialog(Context context) : base(context) { }
}
