/*
 * Models one key/value row of the backend settings class. GetSettingsFromParseAsync fetches all
 * rows with a default GET through JaRestClient and parses the results list.
 */
using System;
using System.Collections.Generic;
using MapView.Data;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MapView.ParseRest
{
    public class SettingsFromParseJson
    {
        /// <summary>
        /// Column names of a settings row, matching the property names below.
        /// </summary>
        public const string COL_KEY = "key";
        public const string COL_VALUE = "value";
        public string key { get; set; }
        public string value { get; set; }

        public SettingsFromParseJson(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public SettingsFromParseJson() : this("", "")
        {
        }

        public static async Task<List<SettingsFromParseJson>> GetSettingsFromParseAsync()
        {
            var retval = new List<SettingsFromParseJson>();
            var client = JaRestClient.CreateClientForClass(GuideFromParse.SettingsClassName);
            RestSharp.IRestResponse response = null;
            // If the request throws, response stays null, and the method returns an empty list
            // instead of propagating the error.
            try
            {
                response = await client.ExecuteTaskAsync(new JaRestRequest());
            }
            catch (Exception)
            {
            }
            // Any status other than 200, including a failed connection, yields the empty list.
            if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                retval = RestParser.ParseJsonObjects<SettingsFromParseJson>(response.Content);
                if (retval == null)
                {
                    retval = new List<SettingsFromParseJson>();
                }
            }
            return retval;
        }
    }
}
