/*
 * Names the storage folders the code tells apart, including test and guides folders.
 */
namespace MapView.Utils
{
    public enum FolderType
    {
        Test,
        AndroidExternalStorage,
		Documents,
		Library,
		LibraryCaches,
		AppSupport,
		Tmp,
        GuidesFolder
    }
}
