/*
 * Two scan states numbered from 1, so the default zero names neither.
 */
namespace MapView.Utils
{
    public enum ScanState
    {
        PointCamera = 1,
        HoldSteady = 2
    }
}
