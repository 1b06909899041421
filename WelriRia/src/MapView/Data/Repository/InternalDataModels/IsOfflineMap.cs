/*
 * Map check states; Unknown shares NotChecked's value, which is the default zero.
 */
namespace MapView.Data.Repository.InternalDataModels
{
    public enum IsOfflineMap
    {
        NotChecked,
        NotExists,
        NotDownloaded,
        Downloaded,
        Unknown = NotChecked
    }
}
