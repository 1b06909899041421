/*
 * Lets the user choose between signing up and logging in, then opens ParseLoginActivity with that
 * choice. The activity to go to after signing in arrives in Parameters.Parameter1 and is passed on
 * unchanged.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using WelriRia.Utils;

namespace WelriRia.Screens
{
    [Activity(Label = "LoginOrSignUpActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginOrSignUpActivity : Activity
    {
        /// <summary>
        /// Read from Parameter1 in OnCreate and forwarded as is; it is null if the slot held no
        /// Activity.
        /// </summary>
        private Activity goAfterSignIn;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.login_or_signup);

            TextView SignupText = FindViewById<TextView>(Resource.Id.SignupText);
            SignupText.Click += Signup_Click;

            TextView SigninText = FindViewById<TextView>(Resource.Id.SigninText);
            SigninText.Click += Signin_Click;

            goAfterSignIn = Parameters.Parameter1 as Activity;
            // Clearing the shared slots right away keeps the value from leaking into later
            // screens; NavigateToLoginScreen sets them again.
            Parameters.ResetParameters();
        }

        void Signup_Click(object sender, EventArgs e)
        {
            NavigateToLoginScreen(LoginType.SignUp);
        }

        void Signin_Click(object sender, EventArgs e)
        {
            NavigateToLoginScreen(LoginType.Login);
        }

        void NavigateToLoginScreen(LoginType loginType)
        {
            // The login screen receives the login type as its enum name in Parameter1 and the
            // follow-on activity in Parameter2.
            Parameters.Parameter1 = loginType.ToString();
            Parameters.Parameter2 = goAfterSignIn;

            Navigations.NavigateTo(this, typeof(ParseLoginActivity), null);
        }
    }
}
