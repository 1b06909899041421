/*
 * Turns backend JSON replies into typed objects with Json.NET. ParseJsonObjects reads list replies
 * of the form {"results": [...]}, and ParseJsonGuides builds on it to keep only guides that are
 * live, featured and not coming soon. ParseJsonUser deserializes a single user and normalizes its
 * blank fields. ParseJsonObject is a bare deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapView.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MapView.ParseRest
{
    class RestParser
    {
        public static List<GuideFromParse> ParseJsonGuides(string guidesAsJson)
        {
            var allGuidesFromParse = ParseJsonObjects<GuideFromParseJson>(guidesAsJson);
            var retval = new List<GuideFromParse>();
            foreach (var guideFromParseJson in allGuidesFromParse)
            {
                // All three conditions must hold, so a live, featured guide marked comingSoon is
                // dropped.
                if (guideFromParseJson.live && !guideFromParseJson.comingSoon && guideFromParseJson.featured) 
                {
                    retval.Add(new GuideFromParse(guideFromParseJson));
                }
            }
            return retval;
        }

        public static List<T> ParseJsonObjects<T>(string replyAsJson)
        {
            var retval = new List<T>();
            // Any failure is swallowed, including malformed JSON or a reply without "results" (the
            // indexer then yields null and Children throws). The method returns whatever items
            // were parsed before the failure, which may be none.
            try
            {
                JObject reply = JObject.Parse(replyAsJson);
                IList<JToken> results = reply["results"].Children().ToList();
                foreach (var item in results)
                {
                    retval.Add(JsonConvert.DeserializeObject<T>(item.ToString()));
                }
            }
            catch (Exception)
            {
            }
            return retval;
        }

        public static JaUserJson ParseJsonUser(string replyAsJson)
        {
            var theUser = JsonConvert.DeserializeObject<JaUserJson>(replyAsJson);
            // A blank token, license id or object id becomes an empty string so callers need not
            // check for null. A blank jaEmail instead sets needsEmail to true.
            if (string.IsNullOrEmpty(theUser.sessionToken) || string.IsNullOrWhiteSpace(theUser.sessionToken))
            {
                theUser.sessionToken = "";
            }
            if (string.IsNullOrEmpty(theUser.jaEmail) || string.IsNullOrWhiteSpace(theUser.jaEmail))
            {
                theUser.needsEmail = true;
            }
            if (string.IsNullOrEmpty(theUser.userLicenseId) || string.IsNullOrWhiteSpace(theUser.userLicenseId))
            {
                theUser.userLicenseId = "";
            }
            if (string.IsNullOrEmpty(theUser.objectId) || string.IsNullOrWhiteSpace(theUser.objectId))
            {
                theUser.objectId = "";
            }
            return theUser;
        }

        public static T ParseJsonObject<T>(string replyAsJson)
        {
            return JsonConvert.DeserializeObject<T>(replyAsJson);
        }
    }
}
