/*
 * Declares an internal event-handler delegate taking a sender and EventArgs.
 */
using System;
using Android.Content;
using Xamarin.InAppBilling;

namespace MapView.Utils
{
    delegate void LicensesChangedEventHandler(object sender, EventArgs e);
}
