/*
 * Sources of preview playback: preview button, previous finished, or forward button.
 */
namespace MapView.Data.Repository.Models
{
    public enum PlayPreviewFrom
    {
        PreviewButton,
        PreviousFinished,
        ForwardButton
    }
}
