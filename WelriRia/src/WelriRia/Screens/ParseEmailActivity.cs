/*
 * Asks the signed-in user for an email address typed twice, checks that the two entries match and
 * that the first passes an email regex, then sends it to the server as a PUT on the current user's
 * record. Both fields start with placeholder text that the first tap clears, and every edit is
 * forced to lower case. While the request runs, a progress dialog is shown and the submit button
 * is disabled. Stopping or destroying the screen cancels the request through the shared
 * cancellation token. On success, or through the second action of the error message, control
 * returns to the guide download screen and its purchase callback runs.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using MapView.ParseRest;
using MapView.Utils;
using RestSharp;
using ImeAction = Android.Views.InputMethods.ImeAction;

namespace WelriRia.Screens
{
    [Activity(Label = "WelriRia", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, NoHistory = true)]
    public class ParseEmailActivity : Activity
    {
        /// <summary>
        /// A new source is created for each submit, and StopQuery cancels it so a pending request
        /// is abandoned when the screen goes away.
        /// </summary>
        CancellationTokenSource _cts;
        ProgressDialog _progress;
        TextView _btnSubmit;
        EditText _emailEditText;
        EditText _emailEditTextAgain;
        /// <summary>
        /// Tap counters for the two fields; a tap clears the field only while its counter is still
        /// zero.
        /// </summary>
        int _firstTouchEmail;
        int _firstTouchEmail2;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.ScreenParseEmail);

            _btnSubmit = FindViewById<TextView>(Resource.Id.textViewSubmit);
            _btnSubmit.Click += SubmitEmailAsync;

            _emailEditText = FindViewById<EditText>(Resource.Id.editTextEmail);
            _emailEditText.Click += email_Click;
            // Pressing Done on the keyboard submits the same way the button does.
            _emailEditText.EditorAction += (sender, e) =>
            {
                if (e.ActionId.Equals(ImeAction.Done))
                    SubmitEmailAsync(_emailEditText, EventArgs.Empty);
            };
            _emailEditText.TextChanged += _emailEditText_TextChanged;
            // The TextChanged handler is attached before this assignment, so the placeholder
            // itself passes through lower-casing and ends up as "email address".
            _emailEditText.Text = "Email Address";

            _emailEditTextAgain = FindViewById<EditText>(Resource.Id.editEmailEmailAgain);

            _emailEditTextAgain.Click += emailAgain_Click;
            _emailEditTextAgain.EditorAction += (sender, e) =>
            {
                if (e.ActionId.Equals(ImeAction.Done))
                    SubmitEmailAsync(_emailEditTextAgain, EventArgs.Empty);
            };
            _emailEditTextAgain.TextChanged += _emailEditTextAgain_TextChanged;
            _emailEditTextAgain.Text = "Email Address";
        }

        private void _emailEditText_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            // The handler is detached while it rewrites the text, because setting Text inside
            // TextChanged would raise the event again and recurse.
            _emailEditText.TextChanged -= _emailEditText_TextChanged; //remove event handler
            _emailEditText.Text = _emailEditText.Text.ToLower();
            // Replacing Text moves the cursor, so it is put back at the end and typing continues
            // after the last character.
            _emailEditText.SetSelection(_emailEditText.Text.Length);
            _emailEditText.TextChanged += _emailEditText_TextChanged; //add event handler
        }

        private void _emailEditTextAgain_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            _emailEditTextAgain.TextChanged -= _emailEditTextAgain_TextChanged; //remove event handler
            _emailEditTextAgain.Text = _emailEditTextAgain.Text.ToLower();
            _emailEditTextAgain.SetSelection(_emailEditTextAgain.Text.Length);
            _emailEditTextAgain.TextChanged += _emailEditTextAgain_TextChanged; //add event handler
        }

        private void email_Click(object sender, EventArgs e)
        {
            var editText = sender as EditText;
            // Only the first tap clears the placeholder; later taps keep whatever the user has
            // typed.
            if (_firstTouchEmail == 0)
            {
                editText.Text = "";
            }
            _firstTouchEmail++;
        }

        private void emailAgain_Click(object sender, EventArgs e)
        {
            var editText = sender as EditText;
            if (_firstTouchEmail2 == 0)
            {
                editText.Text = "";
            }
            _firstTouchEmail2++;
        }

        async void SubmitEmailAsync(object sender, EventArgs e)
        {
            // The address is read from the first field; the second field is used only for the
            // match check below.
            var txtEmail = FindViewById<EditText>(Resource.Id.editTextEmail);
            var regexUtility = new RegexUtilities();
            string email = txtEmail.Text.ToLower();
            bool isValidEmail = regexUtility.IsValidEmail(txtEmail.Text.ToLower());

            if (string.CompareOrdinal(_emailEditText.Text, _emailEditTextAgain.Text) != 0)
            {
                MessageService.ShowMessage(this, "Email Confirmation",
                    "The email confirmation does not match.", MessageBoxButton.OK, () => { });
            }
            else
            {
                if (isValidEmail)
                {
                    //hide keyboard when search begins
                    InputMethodManager inputManager = (InputMethodManager)GetSystemService(Context.InputMethodService);
                    inputManager.HideSoftInputFromWindow(txtEmail.WindowToken, 0);

                    // Disables the button and shows the progress dialog; every branch inside this
                    // else reaches the reset at the end.
                    SetControlsForSubmit(true);
                    // The in-memory user is updated before the server answers, so it holds the new
                    // address even if the request fails.
                    AppWideCode.CurrentUser.jaEmail = email;
                    AppWideCode.CurrentUser.needsEmail = false;
                    var restClient = JaRestClient.CreateClientForUserUpdate(AppWideCode.CurrentUser.sessionToken,
                        AppWideCode.CurrentUser.objectId);
                    var request = new JaRestRequest(20000);
                    request.Method = RestSharp.Method.PUT;
                    var jsonUserObject = new JaSetEmail
                    {
                        jaEmail = email,
                        needsEmail = false
                    };
                    request.AddJsonBody(jsonUserObject);
                    // A fresh token is created per submit, so a cancel from an earlier attempt
                    // cannot affect this one.
                    _cts = new CancellationTokenSource();
                    IRestResponse response = null;
                    try
                    {
                        response = await restClient.ExecuteTaskAsync(request, _cts.Token);
                    }
                    catch (Exception)
                    {
                        //user cancelled
                    }

                    // Only HTTP 200 counts as success. An exception from the call, including one
                    // caused by cancellation, leaves response null and leads to the error message.
                    if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        GoBackAndBuy();
                    }
                    else
                    {
                        MessageService.ShowMessage(this, "Error",
                            "Could not update email. Please try again.", MessageBoxButton.TryAgainCancel, () => { }, () => GoBackAndBuy());
                    }
                }
                else
                    MessageService.ShowMessage(this, "Error", "The email address you entered is not valid.");

                // Hides the dialog and re-enables the button after a valid or invalid address; the
                // mismatch branch never disabled them.
                SetControlsForSubmit(false);
            }
        }

        /// <summary>
        /// Navigates with the clear-top flag to the guide download screen, then calls that screen's
        /// static purchase callback.
        /// </summary>
        private void GoBackAndBuy()
        {
            Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity), setClearTopFlag: true);
            FindGuideDownloadActivity.BuyCallBack();
        }

        void PopToMainScreen()
        {
            Navigations.NavigateTo(this, typeof(MainScreenActivity), setClearTopFlag: true);
        }

        protected override void OnDestroy()
        {
            StopQuery();
            base.OnDestroy();
        }

        protected override void OnStop()
        {
            StopQuery();
            base.OnStop();
        }

        /// <summary>
        /// Shared by OnStop and OnDestroy; the null checks let it run before any submit has
        /// happened, and it may run more than once.
        /// </summary>
        private void StopQuery()
        {
            if (_progress != null)
            {
                _progress.Hide();
                _progress.Dismiss();
            }

            _cts?.Cancel();
        }

        /// <summary>
        /// Posts the change to the UI thread. True disables the button and shows a new
        /// non-cancelable dialog; false hides and dismisses the current dialog, which re-enables
        /// the button.
        /// </summary>
        void SetControlsForSubmit(bool loginIsOn)
        {
            RunOnUiThread(() =>
                {
                    var button = FindViewById<TextView>(Resource.Id.textViewSubmit);
                    button.Enabled = !loginIsOn;
                    if (loginIsOn)
                    {
                        _progress = new ProgressDialog(this);
                        _progress.SetMessage("Submitting email...");
                        _progress.SetCancelable(false);
                        _progress.Show();
                    }
                    else if (_progress != null)
                    {
                        _progress.Hide();
                        _progress.Dismiss();
                    }
                }
            );
        }
    }
}
