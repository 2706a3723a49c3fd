using System.Collections.Generic;

namespace LorviVex.Models
{
    /// <summary>
    /// A site from GET /sites.
    /// </summary>
    public class SiteInfo
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// GET /sites/{id}/batch: feature collections by collection id.
    /// </summary>
    public class BatchResponse
    {
        public Dictionary<string, FeatureCollection> Collections { get; set; }
    }

    public class FeatureCollection
    {
        public List<Feature> Features { get; set; }
    }

    public class Feature
    {
        public Geometry Geometry { get; set; }
        public Dictionary<string, object> Properties { get; set; }
    }

    /// <summary>
    /// GeoJSON geometry; Coordinates stays as parsed, nested to the depth its Type gives.
    /// </summary>
    public class Geometry
    {
        public string Type { get; set; }
        public object Coordinates { get; set; }
    }
}
