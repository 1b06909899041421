/*
 * Wrapper that holds a list of guide JSON objects under Guides.
 */
using System.Collections.Generic;
using MapView.ParseRest;

namespace MapView.Data
{
    public class GuidesFromParseJson
    {
        public List<GuideFromParseJson> Guides { get; set; }
    }
}
