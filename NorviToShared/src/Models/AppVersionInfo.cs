/*
 * Version information deserialized by Json.NET, mapping the JSON keys "app-version" and
 * "release-date" onto string properties.
 */
using Newtonsoft.Json;
using System;

namespace NorviTo.Shared.Models
{
    public class AppVersionInfo
    {
        [JsonProperty(PropertyName = "app-version")]
        public string Version { get; set; }
        
        [JsonProperty(PropertyName = "release-date")]
        public string ReleaseDate { get; set; }
    }
}
