/*
 * Button combinations for message boxes, where each member's name lists the buttons it combines,
 * for example RetryCancel.
 */
namespace MapView.Utils
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNo,
        DeleteCancel,
        Close,
        RetryCancel,
        TryAgainCancel,
        CancelGoOnline,
        CancelGoOffline,
        CancelReplaceKey,
        PlayCancel,
        SignoutCancel,
        StartPreviewCancel,
        SigninCancel,
        ExitGuideCancel,
        BuyThisGuideBuySeasonPass,
        HappyConfusedUnhappy,
        /// <summary>
        /// Members that share a line still get consecutive values, so WriteReviewNoThanks directly
        /// follows WriteReviewRemindMeNoThanks.
        /// </summary>
        WriteReviewRemindMeNoThanks, WriteReviewNoThanks,
        DownloadSampleBuyThisGuideBuySeasonPass, GuestAccountWarning,OKLearnMore
    };
}
