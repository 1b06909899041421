/*
 * Builds and shows Android alert dialogs. The button labels come from a MessageBoxButton value,
 * and up to three optional actions are attached to those buttons by position. GetButtonTitles
 * fixes the labels, and ShowMessage maps index 0 to the positive button, 1 to the negative and 2
 * to the neutral, skipping null titles. NetworkTestWarnings uses ShowMessage to gate a download
 * action on the current network state.
 */
using System;
using Android.App;
using Android.Content;

using WelriRia;

namespace MapView.Utils
{
    /// <summary>
    /// Message boxes. The actions are given in the order of the buttons of the MessageBoxButton value
    /// (the button that does something first, the one that only closes the box last).
    /// </summary>
    public static class MessageService
    {
        public static AlertDialog ShowMessage(Context context, string title, string message,
            MessageBoxButton buttons = MessageBoxButton.OK, Action showComplete = null, Action showSecond = null, Action showThird = null)
        {
            // Actions pair with titles by index: showComplete with the first title, showSecond
            // with the second, showThird with the third. A value with fewer titles leaves the
            // later actions unused.
            var actions = new[] { showComplete, showSecond, showThird };
            var buttonTitles = GetButtonTitles(buttons);

            var builder = new AlertDialog.Builder(context);
            builder.SetTitle(title);
            builder.SetMessage(message);
            for (int i = 0; i < buttonTitles.Length; i++)
            {
                if (buttonTitles[i] == null)
                {
                    continue;
                }

                // Copied into a loop-local so each handler captures its own action. A null action
                // still gives a button, which only dismisses the dialog.
                var action = actions[i];
                EventHandler<DialogClickEventArgs> handler = (sender, args) => action?.Invoke();
                // The position picks the Android button slot. For example, HappyConfusedUnhappy
                // makes Happy positive, Confused negative and Unhappy neutral.
                switch (i)
                {
                    case 0:
                        builder.SetPositiveButton(buttonTitles[i], handler);
                        break;
                    case 1:
                        builder.SetNegativeButton(buttonTitles[i], handler);
                        break;
                    default:
                        builder.SetNeutralButton(buttonTitles[i], handler);
                        break;
                }
            }

            // The dialog is shown here and also returned, so the caller holds a reference to it.
            var dialog = builder.Create();
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Two-action form that forwards with no third action. For RetryCancel, showTryAgain goes
        /// to Retry and showCancel goes to Cancel.
        /// </summary>
        public static AlertDialog ShowMessage(Context context, string title, string message,
            MessageBoxButton buttons, Action showTryAgain, Action showCancel)
        {
            return ShowMessage(context, title, message, buttons, showTryAgain, showCancel, null);
        }

        /// <summary>
        /// Button titles in the order of the actions; null where a value has no button for that action.
        /// </summary>
        private static string[] GetButtonTitles(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    return new[] { "OK", "Cancel" };
                case MessageBoxButton.YesNo:
                    return new[] { "Yes", "No" };
                case MessageBoxButton.DeleteCancel:
                    return new[] { "Delete", "Cancel" };
                case MessageBoxButton.Close:
                    return new[] { "Close" };
                case MessageBoxButton.RetryCancel:
                    return new[] { "Retry", "Cancel" };
                case MessageBoxButton.TryAgainCancel:
                    return new[] { "Try Again", "Cancel" };
                case MessageBoxButton.CancelGoOnline:
                    return new[] { "Go Online", "Cancel" };
                case MessageBoxButton.CancelGoOffline:
                    return new[] { "Go Offline", "Cancel" };
                case MessageBoxButton.CancelReplaceKey:
                    return new[] { "Replace Key", "Cancel" };
                case MessageBoxButton.PlayCancel:
                    return new[] { "Play", "Cancel" };
                case MessageBoxButton.SignoutCancel:
                    return new[] { "Sign Out", "Cancel" };
                case MessageBoxButton.StartPreviewCancel:
                    return new[] { "Start Preview", "Cancel" };
                case MessageBoxButton.SigninCancel:
                    return new[] { "Sign In", "Cancel" };
                case MessageBoxButton.ExitGuideCancel:
                    return new[] { "Exit Guide", "Cancel" };
                case MessageBoxButton.BuyThisGuideBuySeasonPass:
                    return new[] { "Buy This Guide", "Buy Season Pass" };
                case MessageBoxButton.HappyConfusedUnhappy:
                    return new[] { "Happy", "Confused", "Unhappy" };
                case MessageBoxButton.WriteReviewRemindMeNoThanks:
                    return new[] { "Write Review", "Remind Me", "No Thanks" };
                case MessageBoxButton.WriteReviewNoThanks:
                    // The null in the middle leaves the negative slot empty, so No Thanks becomes
                    // the neutral button and pairs with the third action.
                    return new[] { "Write Review", null, "No Thanks" };
                case MessageBoxButton.DownloadSampleBuyThisGuideBuySeasonPass:
                    return new[] { "Download Sample", "Buy This Guide", "Buy Season Pass" };
                case MessageBoxButton.OKLearnMore:
                    // The first action goes with Learn More, and OK takes the second slot.
                    return new[] { "Learn More", "OK" };
                default:
                    // Any value not listed above, including plain OK, gives a single OK button.
                    return new[] { "OK" };
            }
        }

        /// <summary>
        /// Run a download action after checking the network: nothing without a connection,
        /// a question on mobile data, at once on Wi-Fi.
        /// </summary>
        public static void NetworkTestWarnings(Activity activity, Action action)
        {
            // When no activity is passed, the current activity tracked by the app lifecycle
            // indicator is used instead.
            var context = activity ?? JaApp.AppLifeCycleIndicator?.CurrentActivity;
            switch (NetworkMonitoring.GetNetworkStatus())
            {
                case NetworkState.Disconnected:
                    // With no connection the action is never run, and the box offers only an OK
                    // button with no action.
                    ShowMessage(context, "Network Problem", StaticStrings.TRY_AGAIN);
                    break;
                case NetworkState.ConnectedData:
                    // On mobile data the action runs only if the user taps OK. Cancel has no
                    // action.
                    ShowMessage(context, "Mobile Data",
                        "You are not connected to Wi-Fi. Guides are large downloads. Would you like to download using your mobile data?",
                        MessageBoxButton.OKCancel, action);
                    break;
                default:
                    // Any other network state runs the action directly, without a dialog.
                    action?.Invoke();
                    break;
            }
        }
    }
}
