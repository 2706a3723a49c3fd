using System.Collections.Generic;
using System.Net;
using System.Text;
using LorviVex.Models;
using Newtonsoft.Json;

namespace LorviVex
{
    /// <summary>
    /// Client for the LorviVex web API. Every request sends the API key; a failed status throws
    /// a WebException whose message holds the status.
    /// </summary>
    public class LorviVexClient
    {
        private readonly string apiKey;
        private readonly string baseUrl;

        public LorviVexClient(string apiKey, string baseUrl)
        {
            this.apiKey = apiKey;
            this.baseUrl = baseUrl;
        }

        /// <summary>
        /// Collection ids fetched together in one batch.
        /// </summary>
        public static class ViewPresets
        {
            public static readonly string[] All =
            {
                "sites", "cadastral-units", "buildable-areas", "residential-zoning",
                "power-connections", "fiber-connections", "substations", "transmission-lines",
                "no-build-zones", "restricted-zones", "mir",
                "height-contours", "flood-zones", "noise-categories", "weather-stations"
            };
        }

        public List<SiteInfo> GetSites()
        {
            return JsonConvert.DeserializeObject<List<SiteInfo>>(GetText("/sites"));
        }

        public BatchResponse FetchBatch(string site, string[] collections)
        {
            return JsonConvert.DeserializeObject<BatchResponse>(GetText($"/sites/{site}/batch?collections={string.Join(",", collections)}"));
        }

        /// <summary>
        /// GeoTIFF bytes of a site's coverage, e.g. "elevation-grid" or "noise-emission-budget".
        /// </summary>
        public byte[] FetchCoverageGeoTiff(string site, string coverageId)
        {
            return Get($"/sites/{site}/coverages/{coverageId}");
        }

        /// <summary>
        /// Climate summary JSON of a site: kind "windrose", "ashrae" or "assist-hours".
        /// </summary>
        public string FetchClimateData(string site, string kind)
        {
            return GetText($"/sites/{site}/climate/{kind}");
        }

        private string GetText(string path)
        {
            return Encoding.UTF8.GetString(Get(path));
        }

        private byte[] Get(string path)
        {
            using (var web = new WebClient())
            {
                web.Headers["X-API-Key"] = apiKey;
                return web.DownloadData(baseUrl + path);
            }
        }
    }
}
