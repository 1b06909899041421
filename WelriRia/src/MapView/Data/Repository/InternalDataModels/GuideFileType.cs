/*
 * Names the kinds of guide file, plus an AllGuides value.
 */
namespace MapView.Data.Repository.InternalDataModels
{
    public enum GuideFileType
    {
		Guide,
        Audio,
        Map,
        AllGuides
	}
}
