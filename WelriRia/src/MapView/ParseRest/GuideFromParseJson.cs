/*
 * Holds a guide record deserialized from backend JSON; RestParser keeps only records that are
 * live, featured and not comingSoon, and wraps each in GuideFromParse.
 */
namespace MapView.ParseRest
{
    public class GuideFromParseJson
    {
        public string body { get; set; }
        public bool live { get; set; }
        public int free { get; set; }
        public bool featured { get; set; }
        public string AppleProductId { get; set; }
        public int guideId { get; set; }
        public bool comingSoon { get; set; }
        public string description { get; set; }
        public string objectId { get; set; }
    }
}
