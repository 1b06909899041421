/*
 * Drives a form that works in either login or sign-up mode. The mode, and the activity to return
 * to, arrive through the shared Parameters holder, which is cleared as soon as it is read. Both
 * fields start with placeholder text that the first tap, focus or typed character removes; the
 * username is forced to lower case, and the password field is switched to a password input type.
 * Submitting validates the fields, shows a progress dialog and calls the app's user registration
 * service. A good response stores the user as current, checks the device activation limit and then
 * returns to the calling activity.
 */
using System;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using WelriRia.Utils;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using MapView.ParseRest;
using MapView.Utils;
using RestSharp;
using ImeAction = Android.Views.InputMethods.ImeAction;
using Exception = Java.Lang.Exception;
using String = System.String;

namespace WelriRia.Screens
{
    [Activity(Label = "WelriRia", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, NoHistory = true)]
    public class ParseLoginActivity : Activity
    {
        ProgressDialog _progress;
        TextView _btnSignIn;
        int _firstTouchUsername = 0;
        int _firstTouchPassword = 0;
        EditText _txtUsername;
        EditText _txtPassword;
        CancellationTokenSource _cts;
        /// <summary>
        /// Set once in OnCreate. If Parameter1 is not a parsable name, TryParse leaves the enum's
        /// zero value.
        /// </summary>
        private LoginType _loginType;
        /// <summary>
        /// Posts the busy state to the UI thread. True disables the button and shows a dialog whose
        /// label depends on the mode, and a mode other than Login or SignUp gets an empty label.
        /// False hides the dialog.
        /// </summary>
        void SetControlsForSignin(bool loginIsOn, LoginType loginType)
        {
            RunOnUiThread(() =>
                {
                    _btnSignIn.Enabled = !loginIsOn;
                    if (loginIsOn)
                    { 

                        String text = "";
                        switch (loginType)
                        {
                            
                            case LoginType.Login:
                                text = "Signing In...";
                                break;
                            case LoginType.SignUp:
                                text = "Signing Up...";
                                break;
                        }
                        AndroidSpecificUtils.ShowProgress(this, out _progress, text);
                    }
                    else
                    {
                        AndroidSpecificUtils.HideProgress(_progress);
                    }
                }
            );
        }

        protected override void OnStop()
        {
            // _cts is assigned only by SignInAsync, so this cancels a pending sign-in before the
            // dialog is hidden.
            _cts?.Cancel();
            AndroidSpecificUtils.HideProgress(_progress);
            base.OnStop();
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Enum.TryParse(Parameters.Parameter1 as string, out _loginType);
            // The activity to go back to after a successful login; it may be null, in which case
            // no navigation follows.
            _popToThis = Parameters.Parameter2 as Activity;
            // Parameters is cleared right after reading, so these values are not seen again by a
            // later reader.
            Parameters.ResetParameters();
            
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.ScreenParseLogin);
            String title = "";
            String prompt = "";
            String action = "";
            switch (_loginType)
            {
                case LoginType.Login:
                    title = "Log In";
                    prompt = "If you have a WelriRia account enter it below.";
                    action = "Sign In";
                    break;
                case LoginType.SignUp:
                    title = "Sign Up";
                    prompt = "Please enter an email address and password for the new account.";
                    action = "Sign Up";
                    break;
            }
            _txtUsername = FindViewById<EditText>(Resource.Id.editTextUsername);
            _txtPassword = FindViewById<EditText>(Resource.Id.editTextPassword);
            // These placeholders are set before the TextChanged handlers are attached, so they are
            // not lower-cased.
            _txtUsername.Text = GetUsernameFieldPlaceholder();
            _txtPassword.Text = "Password";

            _btnSignIn = FindViewById<TextView>(Resource.Id.textViewSignIn);
            _btnSignIn.Click += SigninPress;
            _btnSignIn.Text = action;
            _txtUsername.Click += _txtUsername_Click;
            _txtUsername.TextChanged += _txtUsername_TextChanged;
            _txtUsername.FocusChange += _txtUsername_FocusChange;
            _txtPassword.Click += _txtPassword_Click;
            _txtPassword.TextChanged += _txtPassword_TextChanged;
            _txtPassword.FocusChange += _txtPassword_FocusChange;

            // Done on the password keyboard submits the form.
            _txtPassword.EditorAction += (sender, e) =>
            {
                if (e.ActionId.Equals(ImeAction.Done))
                    SigninPress(_txtPassword, EventArgs.Empty);
            };

            TextView textviewTitle = FindViewById<TextView>(Resource.Id.textViewParseLoginTitle);
            textviewTitle.Text = title;
            TextView textviewPrompt = FindViewById<TextView>(Resource.Id.textViewParseLoginPrompt);
            textviewPrompt.Text = prompt;
            TextView textViewResetPassword = FindViewById<TextView>(Resource.Id.textViewResetPassword);
            textViewResetPassword.Click += ResetPassword_Click;
            TextView textViewSignUp = FindViewById<TextView>(Resource.Id.textViewSignUp);
            textViewSignUp.Click += SignUpButton_Click;

            // The reset-password and sign-up links apply only to login mode and are hidden in any
            // other mode.
            if (_loginType != LoginType.Login)
            {
                textViewResetPassword.Visibility = ViewStates.Invisible;
                textViewSignUp.Visibility = ViewStates.Invisible;
            }
        }

        private string GetUsernameFieldPlaceholder()
        {
            // The same string both fills the field and is searched for when the placeholder is
            // stripped, so the two uses stay in step.
            return _loginType == LoginType.Login ? "Email or Username" : "Email Address";
        }

        private void SignUpButton_Click(object sender, EventArgs e)
        {
            MessageService.ShowMessage(this, "Sign Up",
                "You will be prompted to create a\nJust Ahead account when you purchase a WelriRia guide or season pass.");
        }

        private void ResetPassword_Click(object sender, EventArgs e)
        {
            AndroidSpecificUtils.OpenWebPage(this, "https://account.appvendor.example/forgot-password");
        }

        /// <summary>
        /// Handles typing before any tap. For example, "Email or Username" followed by a typed "J"
        /// becomes "Email or UsernameJ"; removing the first occurrence of the placeholder leaves
        /// "J", and lower-casing gives "j". The counter advances only when the placeholder was
        /// found. The handler is detached during the rewrite so that it does not fire again.
        /// </summary>
        void _txtUsername_TextChanged(object sender, EventArgs e)
        {
            _txtUsername.TextChanged -= _txtUsername_TextChanged; //remove event handler

            var txtUserName = sender as EditText;
            if (_firstTouchUsername == 0)
            {
                var placeholder = GetUsernameFieldPlaceholder();
                if (txtUserName.Text.IndexOf(placeholder) >= 0)
                {
                    txtUserName.Text = txtUserName.Text.Remove(txtUserName.Text.ToString().IndexOf(placeholder), placeholder.Length);
                    _firstTouchUsername++;
                }
                txtUserName.SetSelection(txtUserName.Text.Length);
            }
            _txtUsername.Text = _txtUsername.Text.ToLower();
            _txtUsername.SetSelection(_txtUsername.Text.Length);
            _txtUsername.TextChanged += _txtUsername_TextChanged; //add event handler
        }

        /// <summary>
        /// The first tap clears the placeholder. Setting Text to an empty string fires TextChanged,
        /// but an empty string contains no placeholder, so nothing else changes.
        /// </summary>
        void _txtUsername_Click(object sender, EventArgs e)
        {
            var editText = sender as EditText;
            if (_firstTouchUsername == 0)
            {
                editText.Text = "";
            }
            _firstTouchUsername++;
        }

        /// <summary>
        /// Clears the placeholder when the field first gains focus. The counter advances on every
        /// focus change, including a loss of focus.
        /// </summary>
        void _txtUsername_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            var editText = sender as EditText;
            if (_firstTouchUsername == 0 && editText.HasFocus)
            {
                editText.Text = "";
            }
            _firstTouchUsername++;
        }

        void _txtPassword_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            var editText = sender as EditText;
            if (_firstTouchPassword == 0 && editText.HasFocus)
            {
                editText.Text = "";
            }
            // OR-ing TextVariationPassword into the input type masks the characters from the first
            // interaction onward.
            editText.InputType = editText.InputType | InputTypes.TextVariationPassword;
            _firstTouchPassword++;
        }

        /// <summary>
        /// Uses the same placeholder stripping as the username with the literal "Password", but the
        /// password keeps its case and is switched to the password input type once the placeholder
        /// is removed.
        /// </summary>
        void _txtPassword_TextChanged(object sender, EventArgs e)
        {
            _txtPassword.TextChanged -= _txtPassword_TextChanged; //remove event handler
            var txtPass = sender as EditText;
            if (_firstTouchPassword == 0)
            {
                if (txtPass.Text.IndexOf("Password") >= 0)
                {
                    txtPass.Text = txtPass.Text.Remove(txtPass.Text.ToString().IndexOf("Password"), "Password".Length);
                    _firstTouchPassword++;
                    txtPass.InputType = txtPass.InputType | InputTypes.TextVariationPassword;
                }
                txtPass.SetSelection(txtPass.Text.Length);
            }
            _txtPassword.TextChanged += _txtPassword_TextChanged;
        }

        void _txtPassword_Click(object sender, EventArgs e)
        {
            var editText = sender as EditText;
            if (_firstTouchPassword == 0)
            {
                editText.Text = "";
            }
            editText.InputType = editText.InputType | InputTypes.TextVariationPassword;
            _firstTouchPassword++;
        }

        /// <summary>
        /// Login sends the lower-cased username with the raw password. Sign-up first checks the
        /// username against the email regex and shows an error instead of calling the service when
        /// it fails.
        /// </summary>
        void SigninPress(Object sender, EventArgs ea)
        {
            switch (_loginType)
            {
                case LoginType.Login:
                    {
                        SignInAsync(_txtUsername.Text.ToLower(), _txtPassword.Text);
                        break;
                    }
                case LoginType.SignUp:
                    {
                        var email = _txtUsername.Text.ToLower();
                        if (ValidateEmail(email))
                            SignUpAsync(_txtUsername.Text.ToLower(), _txtPassword.Text);
                        else
                            MessageService.ShowMessage(this, "Error", "The email address you entered is not valid.");
                        
                        break;
                    }
            }
            

        }

        private bool ValidateEmail(string email)
        {
            var regexUtility = new RegexUtilities();
            return regexUtility.IsValidEmail(email);
        }

        async void SignInAsync(string username, string password)
        {
            string err;


            // CheckValidFields supplies the message text that is shown as is when the fields are
            // rejected.
            if (!MiscUtils.CheckValidFields(username, password, out err))
            {
                MessageService.ShowMessage(this, "Error", err);
                return;
            }

            // Hides the keyboard for whichever field holds focus. With neither focused, the
            // keyboard is left as it is.
            EditText aFocus = null;
            if (_txtUsername.HasFocus)
                aFocus = _txtUsername;
            else if (_txtPassword.HasFocus)
                aFocus = _txtPassword;

            if (aFocus != null) //hide keyboard for login fields
            {
                var inputManager = (InputMethodManager)GetSystemService(InputMethodService);
                inputManager.HideSoftInputFromWindow(aFocus.WindowToken, 0);
            }

            SetControlsForSignin(true, LoginType.Login);

            // Stored in the field so that OnStop can cancel this call.
            _cts = new CancellationTokenSource();

            var user = new Core.Models.UserCredentials() { Username = username.ToLower(), Password = password };

            var userInfo =
                await JaApp.AppInstance.UserRegistrationService.SignInAsync(user, JaApp.AppInstance.ApiCredentialsProvider.GetApiCredentials(), _cts.Token);

            // 200 logs the user in; 404 and 422 both mean bad credentials; any other code shows
            // the message returned by the service.
            switch (userInfo.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    var userFromParse = userInfo.ToUserJson();
                    ResponseOKFromParseLogin(userFromParse);
                    break;
                case System.Net.HttpStatusCode.NotFound:
                case (System.Net.HttpStatusCode)422:
                    MessageService.ShowMessage(this, "Error", "The username and/or password you entered is not valid.");
                    break;
                default:
                    MessageService.ShowMessage(this, "Error", userInfo.Message);
                    break;
            }

            // ResponseOKFromParseLogin is not awaited, so this runs once that method reaches its
            // first await, before the device check finishes.
            SetControlsForSignin(false, LoginType.Login);
        }

        async void SignUpAsync(string username, string password)
        {
            {
                string err;


                if (!MiscUtils.CheckValidFields(username, password, out err))
                {
                    MessageService.ShowMessage(this, "Error", err);
                    return;
                }

                // Unlike sign-in, the busy state is set before the keyboard is hidden, and no
                // cancellation token is passed to the service.
                SetControlsForSignin(true, LoginType.SignUp);

                EditText aFocus = null;
                if (_txtUsername.HasFocus)
                    aFocus = _txtUsername;
                else if (_txtPassword.HasFocus)
                    aFocus = _txtPassword;

                if (aFocus != null) //hide keyboard for login fields
                {
                    var inputManager = (InputMethodManager)GetSystemService(InputMethodService);
                    inputManager.HideSoftInputFromWindow(aFocus.WindowToken, 0);
                }

                // Produces a string of the form OS name, a dash, then the version.
                string osAndVersion = MiscUtils.GetOsName();
                osAndVersion += "-" + MiscUtils.GetVersionOnly();
                var jaUserJson = new JaUserForSignUp()
                {
                    username = username.ToLower(),
                    password = password,
                    needsEmail = true,
                    note = "Created by app.",
                    appVersion = osAndVersion
                };

                // Only the username, password and note are copied into the request that is sent.
                var userInfo = new Core.Models.UserCreationInfo
                {
                    Username = jaUserJson.username,
                    Password = password,
                    Note = jaUserJson.note
                };

                var userData = await JaApp.AppInstance.UserRegistrationService.CreateUserAsync(userInfo, JaApp.AppInstance.ApiCredentialsProvider.GetApiCredentials());

                // 201 Created is success. Status 0 is reported as a network error and 400 as an
                // existing user. Otherwise a username error is preferred, then a password error,
                // then the general message.
                if (userData.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    var user = userData.ToUserJson();
                    ResponseOKFromParseLogin(user);
                }
                else if (userData.StatusCode == 0)
                {
                    MessageService.ShowMessage(this, "Error",
                        "Could not create a new user. Network error. Please try again.");
                }
                else if (userData.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    MessageService.ShowMessage(this, "Error",
                        "Could not create a new user. User already exists. Please Sign In with your existing account or choose a new username. ");
                }
                else if (!String.IsNullOrEmpty(userData.UsernameError))
                {
                    MessageService.ShowMessage(this, "Error",
                        userData.UsernameError);
                }
                else if (!String.IsNullOrEmpty(userData.PasswordError))
                {
                    MessageService.ShowMessage(this, "Error", userData.PasswordError);
                }
                else
                {
                    MessageService.ShowMessage(this, "Error", userData.Message);
                }

                RunOnUiThread(() =>
                {
                    SetControlsForSignin(false, LoginType.SignUp);
                });
            }
        }

        /// <summary>
        /// Stores the user as current before asking whether the device limit is reached. If it is,
        /// the error's OK action clears the current user and closes this screen. Otherwise, when a
        /// return activity was given, the screen navigates back to its type with clear-top. When no
        /// return activity was given, nothing navigates.
        /// </summary>
        async void ResponseOKFromParseLogin(JaUserJson userFromParse)
        {
            AppWideCode.SetUserAsCurrent(userFromParse);
            var maxAllowed = await ParseUtils.CheckMaxAllowedDevices(AppWideCode.CurrentUser.username);

            RunOnUiThread(() =>
            {
                if (maxAllowed)
                {
                    MessageService.ShowMessage(this, "Activation Error",
                        "You have activated WelriRia on too many devices. Please contact us at appvendor.example/support to resolve this issue.",
                        MessageBoxButton.OK, () =>
                           {
                               AppWideCode.ResetCurrentUser();
                               Finish();
                           });
                }
                else if (_popToThis != null)
                {
                    RunOnUiThread(() =>
                    {
                        Navigations.NavigateTo(this, _popToThis.GetType(), setClearTopFlag: true);
                    });

                    // Navigation uses only the stored activity's type. This check on the stored
                    // instance decides whether the guide download screen's static purchase
                    // callback also runs.
                    var activity = _popToThis as FindGuideDownloadActivity;
                    if (activity != null)
                    {
                        FindGuideDownloadActivity.BuyCallBack();
                    }
                }
            });
        }

        private Activity _popToThis;
    }
}
