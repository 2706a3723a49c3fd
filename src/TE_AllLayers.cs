/*
 * Pulls every data layer for one site from a remote service through LorviVexClient and turns it
 * into Rhino curves, meshes, numbers and JSON text for Grasshopper. SolveInstance resolves the URL
 * and key, lists the sites and picks one. It then fetches all vector collections in one batch call
 * and sends each collection's features through GetTargetList and ParseGeometry into per-layer
 * curve lists. Two raster coverages are read with GeoTiffReader and built into grid meshes by the
 * Create*Mesh methods; each lays out one vertex per cell in row-major order, adds quad faces, and
 * has a ColorMeshBy* method add exactly one color per vertex in that same order. Climate JSON is
 * parsed last, after every geometry output is already set, and each remote step has its own try
 * block, so one failing fetch only warns and leaves its own outputs empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using LorviVex.Models;
using LorviVex.Resources;

namespace LorviVex.Components
{
    /// <summary>
    /// Holds no fields: every solve builds a new client and fetches everything again, so nothing is
    /// cached between runs.
    /// </summary>
    public class TE_AllLayers : GH_Component
    {
        /// <summary>
        /// Passes name, nickname, the long description, then tab category and subcategory to
        /// GH_Component. The description text is shown to users only and does not decide which
        /// outputs exist.
        /// </summary>
        public TE_AllLayers()
            : base("LorviVex", "TE",
                  "Fetch datacenter site data from LorviVex.\n\nOutputs all available layers:\n" +
                  "- Geometry: Sites, Cadastral, Buildable, Residential Zoning\n" +
                  "- Infrastructure: Power, Fiber, Substations, Transmission Lines\n" +
                  "- Restrictions: No-Build, Restricted, MIR\n" +
                  "- Terrain: Elevation Grid, Contours, Flood Zones\n" +
                  "- Noise: Categories, Emission Budget\n" +
                  "- Climate: Wind Rose, ASHRAE Design Conditions, Assist Hours",
                  "LorviVex",
                  "Data")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The environment variable is read when inputs are registered, and a value found then
            // becomes persistent data on the parameter. A variable set later is only reached
            // through the fallback in SolveInstance, when the input ends up blank.
            string urlEnv = Environment.GetEnvironmentVariable("LORVIVEX_URL");
            var urlParam = new Param_String
            {
                Name = "URL",
                NickName = "URL",
                Description = "API URL. Leave empty for production.",
                Access = GH_ParamAccess.item
            };
            if (!string.IsNullOrEmpty(urlEnv)) urlParam.SetPersistentData(new GH_String(urlEnv));
            pManager.AddParameter(urlParam);
            // Index 0 means the URL parameter only because it was added first; inserting a
            // parameter before it would shift these indices.
            pManager[0].Optional = true;

            string apiKeyEnv = Environment.GetEnvironmentVariable("LORVIVEX_API_KEY");
            var apiKeyParam = new Param_String
            {
                Name = "API Key",
                NickName = "Key",
                Description = "API Key. Leave empty to use env var.",
                Access = GH_ParamAccess.item
            };
            // The key found in the environment is stored as the parameter's persistent data, which
            // Grasshopper saves with the definition like any other persistent value.
            if (!string.IsNullOrEmpty(apiKeyEnv)) apiKeyParam.SetPersistentData(new GH_String(apiKeyEnv));
            pManager.AddParameter(apiKeyParam);
            pManager[1].Optional = true;

            // Site is optional; a blank value makes SolveInstance use the first site the service
            // returns.
            pManager.AddTextParameter("Site", "Site", "Site slug", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance sets every output by its Name string, so renaming a parameter here
            // needs the same change there. The order of these calls only decides the socket order.
            pManager.AddTextParameter("SelectedSite", "SelectedSite", "Selected site slug", GH_ParamAccess.item);
            pManager.AddTextParameter("AvailableSites", "AvailableSites", "All available sites", GH_ParamAccess.list);

            // Geometry keeps the coordinates it arrives in, with no shift applied, so this output
            // is always the world origin.
            pManager.AddPointParameter("Origin", "Origin", "Coordinate origin (0,0,0 - all geometry in EPSG:3301 meters)", GH_ParamAccess.item);

            // Geometry layers
            pManager.AddCurveParameter("SiteBoundaries", "SiteBoundaries", "Site boundary polygons", GH_ParamAccess.list);
            pManager.AddCurveParameter("CadastralUnits", "CadastralUnits", "Cadastral unit boundaries", GH_ParamAccess.list);
            pManager.AddCurveParameter("BuildableAreas", "BuildableAreas", "Buildable area polygons", GH_ParamAccess.list);
            pManager.AddCurveParameter("ResidentialZoning", "ResidentialZoning", "Residential zoning areas", GH_ParamAccess.list);

            // Infrastructure
            pManager.AddCurveParameter("PowerConnections", "PowerConnections", "Power connection lines", GH_ParamAccess.list);
            pManager.AddCurveParameter("FiberConnections", "FiberConnections", "Fiber connection lines", GH_ParamAccess.list);
            pManager.AddCurveParameter("Substations", "Substations", "Substation locations/areas", GH_ParamAccess.list);
            pManager.AddCurveParameter("TransmissionLines", "TransmissionLines", "Transmission line routes", GH_ParamAccess.list);

            // Restrictions
            pManager.AddCurveParameter("NoBuildZones", "NoBuildZones", "No-build restriction zones", GH_ParamAccess.list);
            pManager.AddCurveParameter("RestrictedZones", "RestrictedZones", "Restricted zones", GH_ParamAccess.list);
            pManager.AddCurveParameter("MaxInscribedRectangle", "MaxInscribedRectangle", "Maximum inscribed rectangle zones", GH_ParamAccess.list);

            // Terrain
            pManager.AddMeshParameter("ElevationMesh", "ElevationMesh", "Elevation terrain mesh with Z values (m)", GH_ParamAccess.item);
            pManager.AddMeshParameter("CutFillMesh", "CutFillMesh", "Cut/Fill deviation mesh colored by deviation from design plane (positive=cut, negative=fill)", GH_ParamAccess.item);
            pManager.AddCurveParameter("HeightContours", "HeightContours", "Height contour lines", GH_ParamAccess.list);
            pManager.AddCurveParameter("FloodZones", "FloodZones", "Flood zone areas", GH_ParamAccess.list);

            // Noise
            pManager.AddCurveParameter("NoiseCategories", "NoiseCategories", "Noise category zones", GH_ParamAccess.list);
            pManager.AddMeshParameter("NoiseEmissionDay", "NoiseEmissionDay", "Daytime noise emission budget as colored mesh (dB)", GH_ParamAccess.item);
            pManager.AddMeshParameter("NoiseEmissionNight", "NoiseEmissionNight", "Nighttime noise emission budget as colored mesh (dB)", GH_ParamAccess.item);

            // Climate
            pManager.AddCurveParameter("WeatherStations", "WeatherStations", "Weather station locations", GH_ParamAccess.list);

            // Other
            pManager.AddTextParameter("FeatureProperties", "FeatureProperties", "Feature properties as JSON (tree by layer)", GH_ParamAccess.tree);

            // Climate summary - Wind rose data
            pManager.AddTextParameter("WindDirections", "WindDirections", "Wind direction labels (N, NNE, NE, ...)", GH_ParamAccess.list);
            // Branches are keyed by the path {directionIndex; speedBin} read from each bin in the
            // windrose JSON.
            pManager.AddNumberParameter("WindFrequencies", "WindFrequencies", "Frequency % per direction (tree: direction x speed bin)", GH_ParamAccess.tree);
            pManager.AddNumberParameter("WindSpeedAvg", "WindSpeedAvg", "Average wind speed (m/s)", GH_ParamAccess.item);
            pManager.AddTextParameter("WindPredominant", "WindPredominant", "Predominant wind direction", GH_ParamAccess.item);

            // Climate summary - ASHRAE design conditions
            pManager.AddNumberParameter("CoolingDesign04Pct", "CoolingDesign04Pct", "0.4% cooling design dry-bulb temperature (°C)", GH_ParamAccess.item);
            pManager.AddNumberParameter("CoolingDesign10Pct", "CoolingDesign10Pct", "1.0% cooling design dry-bulb temperature (°C)", GH_ParamAccess.item);
            pManager.AddNumberParameter("MeanCoincidentWetBulb", "MeanCoincidentWetBulb", "Mean Coincident Wet Bulb at 0.4% (°C)", GH_ParamAccess.item);
            pManager.AddNumberParameter("ExtremeMaxTemp", "ExtremeMaxTemp", "Maximum observed temperature (°C)", GH_ParamAccess.item);
            pManager.AddNumberParameter("HeatingDesign996Pct", "HeatingDesign996Pct", "99.6% heating design temperature (°C)", GH_ParamAccess.item);

            // Climate summary - Assist hours
            pManager.AddIntegerParameter("AssistHoursAbove26C", "AssistHoursAbove26C", "Hours/year above 26°C (ASHRAE A2 threshold)", GH_ParamAccess.item);

            // Raw climate JSON
            pManager.AddTextParameter("ClimateDataJSON", "ClimateDataJSON", "Full climate data as JSON", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs the whole pipeline once per solve: settings, site list, site check, then batch
        /// features, two GeoTIFF coverages and three climate documents. Early returns before the
        /// outer try leave every output unset. After SelectedSite is set, a failure in the batch
        /// step leaves only the two site outputs filled and reports an error.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string url = null, apiKey = null, site = null;
            DA.GetData("URL", ref url);
            DA.GetData("API Key", ref apiKey);
            DA.GetData("Site", ref site);

            // Precedence is the input value, then LORVIVEX_URL, then the built-in default, and
            // whitespace-only input counts as empty. TrimEnd below removes every trailing slash,
            // not just one.
            string baseUrl = !string.IsNullOrWhiteSpace(url) ? url : Environment.GetEnvironmentVariable("LORVIVEX_URL");
            if (string.IsNullOrEmpty(baseUrl))
                baseUrl = "https://sites.geodata.example";
            baseUrl = baseUrl.TrimEnd('/');

            string key = !string.IsNullOrWhiteSpace(apiKey) ? apiKey : Environment.GetEnvironmentVariable("LORVIVEX_API_KEY");
            // A missing key stops the solve before any client is created or any request is made.
            if (string.IsNullOrEmpty(key))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No API key");
                Message = "No API Key";
                return;
            }

            var client = new LorviVexClient(key, baseUrl);

            List<SiteInfo> sites;
            List<string> siteList;

            // Fetch available sites
            try
            {
                // Any exception from listing sites, network or parsing alike, becomes an error
                // message and ends the solve.
                sites = client.GetSites();
                siteList = new List<string>();
                foreach (var s in sites) siteList.Add(s.Id);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed: {ex.Message}");
                Message = "Error";
                return;
            }

            // An empty list ends with a warning, because there would be no first site to fall back
            // to below.
            if (sites.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sites available");
                Message = "No sites";
                return;
            }

            // AvailableSites is set before the site check, so it is still filled when the
            // requested site turns out to be invalid.
            DA.SetDataList("AvailableSites", siteList);

            // Determine which site to load
            string targetSite = !string.IsNullOrWhiteSpace(site) ? site : siteList[0];
            // The slug must match a site Id exactly, case included, because List.Contains uses
            // default string equality.
            if (!siteList.Contains(targetSite))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Site '{targetSite}' not found");
                Message = "Invalid site";
                return;
            }

            DA.SetData("SelectedSite", targetSite);

            try
            {
                // Fetch all layers at once
                Message = "Fetching all layers...";
                // The All preset has FetchBatch return every collection in one request.
                // Collections is then walked in the order it enumerates.
                var preset = LorviVexClient.ViewPresets.All;
                var batch = client.FetchBatch(targetSite, preset);

                // Categorize features by collection
                var sitesFeatures = new List<Curve>();
                var cadastralFeatures = new List<Curve>();
                var buildableFeatures = new List<Curve>();
                var residentialFeatures = new List<Curve>();
                var powerFeatures = new List<Curve>();
                var fiberFeatures = new List<Curve>();
                var substationFeatures = new List<Curve>();
                var transmissionFeatures = new List<Curve>();
                var noBuildFeatures = new List<Curve>();
                var restrictedFeatures = new List<Curve>();
                var mirFeatures = new List<Curve>();
                var contourFeatures = new List<Curve>();
                var floodFeatures = new List<Curve>();
                var noiseCatFeatures = new List<Curve>();
                var weatherFeatures = new List<Curve>();

                Mesh elevationMesh = null;
                Mesh cutFillMesh = null;
                // propsTree holds one JSON string per feature at the path {layerIndex;
                // featureIndex}.
                Grasshopper.DataTree<string> propsTree = new Grasshopper.DataTree<string>();
                // layerIndex counts only collections that pass both skips below. It numbers
                // recognised layers in enumeration order, not positions in batch.Collections.
                int layerIndex = 0;

                // Parse feature collections
                foreach (var kvp in batch.Collections)
                {
                    string collectionId = kvp.Key;
                    var fc = kvp.Value;

                    // A collection with no feature list is skipped without advancing layerIndex.
                    if (fc.Features == null) continue;

                    var targetList = GetTargetList(collectionId, 
                        sitesFeatures, cadastralFeatures, buildableFeatures, residentialFeatures,
                        powerFeatures, fiberFeatures, substationFeatures, transmissionFeatures,
                        noBuildFeatures, restrictedFeatures, mirFeatures,
                        contourFeatures, floodFeatures, noiseCatFeatures, weatherFeatures);

                    // Collection ids that GetTargetList does not know are dropped entirely,
                    // geometry and properties alike.
                    if (targetList == null) continue;

                    int featureIndex = 0;
                    // featureIndex advances for every feature, even one without properties, so the
                    // second path index stays the feature's position in fc.Features. One feature
                    // can add several curves, so indices in the curve lists do not line up with
                    // it.
                    foreach (var feature in fc.Features)
                    {
                        if (feature.Geometry != null)
                        {
                            var curves = ParseGeometry(feature.Geometry);
                            targetList.AddRange(curves);
                        }

                        if (feature.Properties != null)
                        {
                            var path = new GH_Path(layerIndex, featureIndex);
                            // The properties object is serialized as it stands, with Newtonsoft
                            // default settings.
                            string propsJson = JsonConvert.SerializeObject(feature.Properties);
                            propsTree.Add(propsJson, path);
                        }

                        featureIndex++;
                    }
                    layerIndex++;
                }

                // Parse elevation grid (GeoTIFF)
                try
                {
                    // The elevation coverage has its own try, so an unreadable raster only warns
                    // and leaves both terrain meshes null while the vector layers still go out.
                    var tiffData = client.FetchCoverageGeoTiff(targetSite, "elevation-grid");
                    var geoTiff = GeoTiffReader.Parse(tiffData);
                    elevationMesh = CreateTerrainMesh(geoTiff, 0);
                    
                    // Cut/Fill: band 1 contains deviation values
                    if (geoTiff.BandCount >= 2)
                    {
                        // Band 0 drives the terrain heights and band 1, when present, the cut/fill
                        // colors. A single-band raster leaves CutFillMesh null.
                        cutFillMesh = CreateCutFillMesh(geoTiff, 1);
                    }
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Elevation grid: {ex.Message}");
                }

                // Parse noise budget coverages (GeoTIFF)
                Mesh noiseDayMesh = null;
                Mesh noiseNightMesh = null;
                try
                {
                    var tiffData = client.FetchCoverageGeoTiff(targetSite, "noise-emission-budget");
                    var geoTiff = GeoTiffReader.Parse(tiffData);
                    // Both noise meshes use a fixed scale of -20 to 80 instead of the data's own
                    // range; for example, a value of 30 sits at 0.5 on that scale.
                    noiseDayMesh = CreateColoredMesh(geoTiff, 0, -20f, 80f);
                    // Night noise: bandCount >= 2
                    if (geoTiff.BandCount >= 2)
                    {
                        noiseNightMesh = CreateColoredMesh(geoTiff, 1, -20f, 80f);
                    }
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Noise emission: {ex.Message}");
                }

                // Set origin
                DA.SetData("Origin", Point3d.Origin);

                // Set outputs - geometry layers
                DA.SetDataList("SiteBoundaries", sitesFeatures);
                DA.SetDataList("CadastralUnits", cadastralFeatures);
                DA.SetDataList("BuildableAreas", buildableFeatures);
                DA.SetDataList("ResidentialZoning", residentialFeatures);

                // Infrastructure
                DA.SetDataList("PowerConnections", powerFeatures);
                DA.SetDataList("FiberConnections", fiberFeatures);
                DA.SetDataList("Substations", substationFeatures);
                DA.SetDataList("TransmissionLines", transmissionFeatures);

                // Restrictions
                DA.SetDataList("NoBuildZones", noBuildFeatures);
                DA.SetDataList("RestrictedZones", restrictedFeatures);
                DA.SetDataList("MaxInscribedRectangle", mirFeatures);

                // Terrain
                DA.SetData("ElevationMesh", elevationMesh);
                DA.SetData("CutFillMesh", cutFillMesh);
                DA.SetDataList("HeightContours", contourFeatures);
                DA.SetDataList("FloodZones", floodFeatures);

                // Noise
                DA.SetDataList("NoiseCategories", noiseCatFeatures);
                DA.SetData("NoiseEmissionDay", noiseDayMesh);
                DA.SetData("NoiseEmissionNight", noiseNightMesh);

                // Climate
                DA.SetDataList("WeatherStations", weatherFeatures);

                // Other
                DA.SetDataTree("FeatureProperties", propsTree);

                // Fetch climate coverages and parse into outputs
                try
                {
                    // All three documents are fetched before any is parsed, so a failed fetch
                    // leaves every climate output unset. A failure later, while parsing, keeps the
                    // outputs already set above that point.
                    string windroseJson = client.FetchClimateData(targetSite, "windrose");
                    string ashraeJson = client.FetchClimateData(targetSite, "ashrae");
                    string assistHoursJson = client.FetchClimateData(targetSite, "assist-hours");

                    // Parse windrose
                    var windroseRoot = JObject.Parse(windroseJson);
                    var windroseSummary = windroseRoot["summary"];

                    // Wind direction labels (static 16-sector)
                    var dirLabels = new List<string> { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
                    DA.SetDataList("WindDirections", dirLabels);

                    // Wind frequencies tree from bins
                    var windTree = new Grasshopper.DataTree<double>();
                    // A missing or non-array bins entry gives an empty tree. Bins that share
                    // direction and speed indices are appended to the same branch.
                    var windBins = windroseRoot["bins"] as JArray;
                    if (windBins != null)
                    {
                        foreach (var bin in windBins)
                        {
                            // A missing field falls back to 0, so a bin lacking both indices lands
                            // in branch {0;0}.
                            int dirIdx = bin["directionIndex"]?.Value<int>() ?? 0;
                            int speedBin = bin["speedBin"]?.Value<int>() ?? 0;
                            double freq = bin["frequencyPct"]?.Value<double>() ?? 0;
                            var path = new GH_Path(dirIdx, speedBin);
                            windTree.Add(freq, path);
                        }
                    }
                    DA.SetDataTree("WindFrequencies", windTree);
                    // windroseSummary may be null; the null-conditional chain then yields 0.0 or
                    // an empty string instead of throwing.
                    DA.SetData("WindSpeedAvg", windroseSummary?["avgWindSpeedMs"]?.Value<double>() ?? 0.0);
                    DA.SetData("WindPredominant", windroseSummary?["predominantDirection"]?.Value<string>() ?? "");

                    // Parse ASHRAE
                    var ashraeRoot = JObject.Parse(ashraeJson);
                    var design = ashraeRoot["designConditions"];
                    // Each design value becomes 0.0 when designConditions or its field is absent,
                    // so a 0 here cannot be told apart from a missing value.
                    DA.SetData("CoolingDesign04Pct", design?["cooling004"]?.Value<double>() ?? 0.0);
                    DA.SetData("CoolingDesign10Pct", design?["cooling010"]?.Value<double>() ?? 0.0);
                    DA.SetData("MeanCoincidentWetBulb", design?["mcwb004"]?.Value<double>() ?? 0.0);
                    DA.SetData("ExtremeMaxTemp", design?["extremeMax"]?.Value<double>() ?? 0.0);
                    DA.SetData("HeatingDesign996Pct", design?["heating996"]?.Value<double>() ?? 0.0);

                    // Parse assist hours
                    var assistRoot = JObject.Parse(assistHoursJson);
                    var yearData = assistRoot["yearOverYear"] as JArray;
                    // With no yearOverYear array, or an empty one, the output stays 0 and the
                    // division below is never reached.
                    int assistHoursPerYear = 0;
                    if (yearData != null && yearData.Count > 0)
                    {
                        int sum = 0;
                        foreach (var yr in yearData) sum += yr["hoursAbove26C"]?.Value<int>() ?? 0;
                        // Integer division truncates the mean: years with 100, 120 and 131 hours
                        // sum to 351 and give 117. A year missing the field adds 0 but still
                        // counts in the divisor.
                        assistHoursPerYear = sum / yearData.Count;
                    }
                    DA.SetData("AssistHoursAbove26C", assistHoursPerYear);

                    // Raw JSON output (combined)
                    var combinedJson = new JObject
                    {
                        ["windrose"] = windroseRoot,
                        ["ashrae"] = ashraeRoot,
                        ["assistHours"] = assistRoot
                    };
                    // The combined object nests the three parsed roots under fixed keys, and
                    // ToString writes it indented.
                    DA.SetData("ClimateDataJSON", combinedJson.ToString());
                }
                catch (Exception ex)
                {
                    // Climate data fetch failed - outputs remain with default/empty values
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Climate data: {ex.Message}");
                }

                // This counts curves, not features: a polygon with a hole adds two, and a feature
                // without geometry adds none.
                int totalGeometry = sitesFeatures.Count + cadastralFeatures.Count + buildableFeatures.Count +
                                   residentialFeatures.Count + powerFeatures.Count + fiberFeatures.Count +
                                   substationFeatures.Count + transmissionFeatures.Count + noBuildFeatures.Count +
                                   restrictedFeatures.Count + mirFeatures.Count + contourFeatures.Count +
                                   floodFeatures.Count + noiseCatFeatures.Count + weatherFeatures.Count;
                // Only meshes that were actually built are counted, so the total runs from 0 to 4.
                int totalMeshes = (elevationMesh != null ? 1 : 0) + (cutFillMesh != null ? 1 : 0) + 
                                 (noiseDayMesh != null ? 1 : 0) + (noiseNightMesh != null ? 1 : 0);
                Message = $"{targetSite}: {totalGeometry} features, {totalMeshes} meshes";
            }
            catch (Exception ex)
            {
                // Errors from FetchBatch or from feature parsing land here. Outputs already set,
                // such as AvailableSites and SelectedSite, keep their values.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                Message = "Error";
            }
        }

        /// <summary>
        /// Maps a collection id to the list its curves go into. The match is exact and
        /// case-sensitive, and any other id returns null so the caller skips that collection.
        /// </summary>
        private List<Curve> GetTargetList(string collectionId,
            List<Curve> sites, List<Curve> cadastral, List<Curve> buildable, List<Curve> residential,
            List<Curve> power, List<Curve> fiber, List<Curve> substations, List<Curve> transmission,
            List<Curve> noBuild, List<Curve> restricted, List<Curve> mir,
            List<Curve> contours, List<Curve> flood, List<Curve> noiseCat, List<Curve> weatherStations)
        {
            switch (collectionId)
            {
                case "sites": return sites;
                case "cadastral-units": return cadastral;
                case "buildable-areas": return buildable;
                case "residential-zoning": return residential;
                case "power-connections": return power;
                case "fiber-connections": return fiber;
                case "substations": return substations;
                case "transmission-lines": return transmission;
                case "no-build-zones": return noBuild;
                case "restricted-zones": return restricted;
                case "mir": return mir;
                case "height-contours": return contours;
                case "flood-zones": return flood;
                case "noise-categories": return noiseCat;
                case "weather-stations": return weatherStations;
                default: return null;
            }
        }

        /// <summary>
        /// Create terrain mesh from GeoTIFF elevation data with proper Z values
        /// </summary>
        private Mesh CreateTerrainMesh(GeoTiffData data, int band)
        {
            // Builds a Width x Height vertex grid in row-major order, so cell (row, col) is vertex
            // row * Width + col. The faces and the colors both rely on that index.
            var mesh = new Mesh();
            
            // Create vertices at cell centers with elevation as Z
            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    double x, y;
                    data.GetCellCenter(row, col, out x, out y);
                    float elevation = data.GetValue(band, row, col);
                    
                    // Use -9999 or similar as no-data indicator, use 0 instead
                    double z = elevation > -1000 ? elevation : 0;
                    
                    // No-data cells are still added, at z 0, so every later index stays on the
                    // grid. NaN also fails the > -1000 test and lands at 0.
                    mesh.Vertices.Add(new Point3d(x, y, z));
                }
            }

            // Create faces (quads) for each cell, skipping cells with no-data
            for (int row = 0; row < data.Height - 1; row++)
            {
                for (int col = 0; col < data.Width - 1; col++)
                {
                    // With Width 4, the cell at row 1, col 2 uses vertices 6, 7, 11 and 10. The
                    // loops stop one short of the last row and column because each quad reaches
                    // into the next ones.
                    int i0 = row * data.Width + col;         // bottom-left
                    int i1 = row * data.Width + col + 1;     // bottom-right
                    int i2 = (row + 1) * data.Width + col + 1; // top-right
                    int i3 = (row + 1) * data.Width + col;   // top-left

                    float v0 = data.GetValue(band, row, col);
                    float v1 = data.GetValue(band, row, col + 1);
                    float v2 = data.GetValue(band, row + 1, col + 1);
                    float v3 = data.GetValue(band, row + 1, col);

                    // Only add the face if every vertex has data
                    if (v0 > -1000 && v1 > -1000 && v2 > -1000 && v3 > -1000)
                    {
                        // A face needs all four corners above -1000, so no-data vertices at z 0
                        // stay unconnected.
                        mesh.Faces.AddFace(i0, i1, i2, i3);
                    }
                }
            }

            // Color mesh based on elevation (terrain colormap)
            ColorMeshByElevation(mesh, data, band);

            // Normals and Compact run last, after every grid vertex already has its color; Compact
            // drops vertices that no face uses.
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Create a colored mesh from GeoTIFF data (for noise, etc.)
        /// </summary>
        private Mesh CreateColoredMesh(GeoTiffData data, int band, float minVal = 30, float maxVal = 70)
        {
            // Lays the grid out flat at z 0 with the same row-major index as the terrain mesh. The
            // raster values only drive the colors and the face test.
            var mesh = new Mesh();
            
            // Create vertices at cell centers
            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    double x, y;
                    data.GetCellCenter(row, col, out x, out y);
                    mesh.Vertices.Add(new Point3d(x, y, 0));
                }
            }

            // Create faces
            for (int row = 0; row < data.Height - 1; row++)
            {
                for (int col = 0; col < data.Width - 1; col++)
                {
                    int i0 = row * data.Width + col;
                    int i1 = row * data.Width + col + 1;
                    int i2 = (row + 1) * data.Width + col + 1;
                    int i3 = (row + 1) * data.Width + col;

                    // Only the value at the face's (row, col) corner decides whether the face is
                    // added; the other three corners are not tested.
                    float v = data.GetValue(band, row, col);
                    if (!float.IsNaN(v) && v > -1000)
                    {
                        mesh.Faces.AddFace(i0, i1, i2, i3);
                    }
                }
            }

            // Color by value using heat map
            ColorMeshByValue(mesh, data, band, minVal, maxVal);

            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Create Cut/Fill deviation mesh with diverging color scale.
        /// Blue = fill zones, Red = cut zones, White = design plane (zero deviation).
        /// </summary>
        private Mesh CreateCutFillMesh(GeoTiffData data, int band, float minVal = -5, float maxVal = 5)
        {
            // Uses the same flat grid and face rule as CreateColoredMesh. Only the coloring
            // differs, with a default scale of -5 to 5 that the caller does not override.
            var mesh = new Mesh();
            
            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    double x, y;
                    data.GetCellCenter(row, col, out x, out y);
                    mesh.Vertices.Add(new Point3d(x, y, 0));
                }
            }

            for (int row = 0; row < data.Height - 1; row++)
            {
                for (int col = 0; col < data.Width - 1; col++)
                {
                    int i0 = row * data.Width + col;
                    int i1 = row * data.Width + col + 1;
                    int i2 = (row + 1) * data.Width + col + 1;
                    int i3 = (row + 1) * data.Width + col;

                    float v = data.GetValue(band, row, col);
                    if (!float.IsNaN(v) && v > -1000)
                    {
                        mesh.Faces.AddFace(i0, i1, i2, i3);
                    }
                }
            }

            ColorMeshByCutFill(mesh, data, band, minVal, maxVal);

            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Color Cut/Fill mesh with diverging color scale:
        /// - Blue = fill zones (negative deviation)
        /// - Red = cut zones (positive deviation)
        /// - White = design plane (zero deviation)
        /// - Gray = no data / outside estate
        /// </summary>
        private void ColorMeshByCutFill(Mesh mesh, GeoTiffData data, int band, float minVal, float maxVal)
        {
            // Walks the same row-major order as vertex creation and adds one color per cell,
            // no-data cells included, so the color count equals the vertex count.
            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    float v = data.GetValue(band, row, col);
                    int r, green, b;
                    
                    // NaN and values below -1000 are gray. The value -1000 itself goes on to the
                    // fill branch.
                    if (float.IsNaN(v) || v < -1000)
                    {
                        // No data - gray
                        r = 128;
                        green = 128;
                        b = 128;
                    }
                    else if (v < 0)
                    {
                        // Fill (negative deviation) - blue
                        // Normalize within [minVal, 0] to [0, 1], then flip
                        float normalized = 1f - Math.Min(1f, Math.Abs(v) / Math.Abs(minVal));
                        // With minVal -5, a deviation of -2.5 gives 1 - 0.5 = 0.5 and the color
                        // (127, 127, 255). Anything at or below -5 saturates to pure blue (0, 0,
                        // 255).
                        r = (int)(normalized * 255);
                        green = (int)(normalized * 255);
                        b = 255;
                    }
                    else
                    {
                        // Cut (positive deviation) - red
                        // Normalize within [0, maxVal] to [0, 1]
                        float normalized = Math.Min(1f, v / maxVal);
                        // With maxVal 5, a value of 2.5 gives 0.5 and the color (255, 127, 127).
                        // Zero is white, and 5 or more is pure red.
                        r = 255;
                        green = (int)((1f - normalized) * 255);
                        b = (int)((1f - normalized) * 255);
                    }
                    
                    // With the default limits the branches already stay within 0-255. These clamps
                    // keep Color.FromArgb, which throws on out-of-range parts, from failing when
                    // other limits are passed.
                    r = Math.Max(0, Math.Min(255, r));
                    green = Math.Max(0, Math.Min(255, green));
                    b = Math.Max(0, Math.Min(255, b));
                    mesh.VertexColors.Add(Color.FromArgb(r, green, b));
                }
            }
        }

        /// <summary>
        /// Color mesh using terrain-like colormap (green-gold-brown).
        /// </summary>
        private void ColorMeshByElevation(Mesh mesh, GeoTiffData data, int band)
        {
            // Find min/max elevation
            float minElev = float.MaxValue, maxElev = float.MinValue;
            // The range is taken only from values above -1000, so no-data cells do not stretch it.
            // Values is read as one flat array per band.
            for (int i = 0; i < data.Width * data.Height; i++)
            {
                float val = data.Values[band][i];
                if (val > -1000)
                {
                    if (val < minElev) minElev = val;
                    if (val > maxElev) maxElev = val;
                }
            }
            
            float range = maxElev - minElev;
            // A nearly flat or all no-data grid gets range 1. For example, a grid all at 12.0 has
            // range 0, normalized 0, and is painted green (34, 139, 34).
            if (range < 0.1f) range = 1f; // Avoid division by zero

            // Color each vertex based on elevation
            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    float elev = data.GetValue(band, row, col);
                    float normalized = (elev - minElev) / range;
                    if (float.IsNaN(normalized)) normalized = 0;
                    // Clamping sends no-data cells, which lie far below minElev, to 0 and so to
                    // the lowest color.
                    normalized = Math.Max(0, Math.Min(1, normalized));

                    // Terrain colormap: low=green, mid=gold, high=brown
                    Color c;
                    if (normalized < 0.5f)
                    {
                        // Green to gold
                        float t = normalized * 2f;
                        // At normalized 0.25, t is 0.5 and the color is (144, 177, 17). At 0.5
                        // this branch and the next both give gold (255, 215, 0), so the ramp has
                        // no jump.
                        int r = (int)(34 + t * 221);
                        int g = (int)(139 + t * 76);
                        int b = (int)(34 - t * 34);
                        c = Color.FromArgb(r, g, b);
                    }
                    else
                    {
                        // Gold to brown
                        float t = (normalized - 0.5f) * 2f;
                        // At normalized 1, t is 1 and the color is brown (139, 90, 43).
                        int r = (int)(255 - t * 116);
                        int g = (int)(215 - t * 125);
                        int b = (int)(t * 43);
                        c = Color.FromArgb(r, g, b);
                    }
                    
                    mesh.VertexColors.Add(c);
                }
            }
        }

        /// <summary>
        /// Color mesh using heat map colormap (blue-green-yellow-red).
        /// </summary>
        private void ColorMeshByValue(Mesh mesh, GeoTiffData data, int band, float minVal, float maxVal)
        {
            // minVal and maxVal fix the scale, and values outside it are clamped to its ends
            // instead of widening it. For the noise call the range is 100.
            float range = maxVal - minVal;
            if (range < 0.1f) range = 1f;

            for (int row = 0; row < data.Height; row++)
            {
                for (int col = 0; col < data.Width; col++)
                {
                    float v = data.GetValue(band, row, col);
                    float normalized = (v - minVal) / range;
                    normalized = Math.Max(0, Math.Min(1, normalized));

                    // Heat map: blue -> green -> yellow -> red
                    int r, g, b;
                    // The three bands split at 0.33 and 0.66. On the -20 to 80 scale, a value of
                    // 30 gives 0.5, t of about 0.515 and the color (131, 255, 0).
                    if (normalized < 0.33f)
                    {
                        // Blue to green
                        float t = normalized / 0.33f;
                        r = 0;
                        g = (int)(t * 255);
                        b = (int)((1 - t) * 255);
                    }
                    else if (normalized < 0.66f)
                    {
                        // Green to yellow
                        float t = (normalized - 0.33f) / 0.33f;
                        r = (int)(t * 255);
                        g = 255;
                        b = 0;
                    }
                    else
                    {
                        // Yellow to red
                        float t = (normalized - 0.66f) / 0.34f;
                        // The last band divides by 0.34 so that normalized 1 reaches t 1 and pure
                        // red.
                        r = 255;
                        g = (int)((1 - t) * 255);
                        b = 0;
                    }
                    
                    // Clamp RGB to valid range (0-255)
                    r = Math.Max(0, Math.Min(255, r));
                    g = Math.Max(0, Math.Min(255, g));
                    b = Math.Max(0, Math.Min(255, b));
                    mesh.VertexColors.Add(Color.FromArgb(r, g, b));
                }
            }
        }

        private List<Curve> ParseGeometry(Models.Geometry geometry)
        {
            // Always returns a list, never null, so callers can AddRange directly. Geometry
            // without coordinates, or of a type not listed below such as MultiPoint, yields an
            // empty list.
            var curves = new List<Curve>();

            if (geometry?.Coordinates == null)
                return curves;

            // The coordinates are turned into a JToken so nested arrays can be walked the same
            // way, whatever .NET type the model holds.
            var coords = JToken.FromObject(geometry.Coordinates);

            switch (geometry.Type)
            {
                case "Polygon":
                    curves.AddRange(ParsePolygonCoords(coords));
                    break;

                case "MultiPolygon":
                    // Each polygon of a MultiPolygon is parsed on its own, so all rings, holes
                    // included, end up in one flat list.
                    foreach (var polygon in coords)
                    {
                        curves.AddRange(ParsePolygonCoords(polygon));
                    }
                    break;

                case "LineString":
                    var line = ParseLineStringCoords(coords);
                    if (line != null) curves.Add(line);
                    break;

                case "MultiLineString":
                    foreach (var linestring in coords)
                    {
                        var l = ParseLineStringCoords(linestring);
                        if (l != null) curves.Add(l);
                    }
                    break;

                case "Point":
                    var pt = ParsePointCoords(coords);
                    if (pt.HasValue)
                    {
                        // A point becomes a circle of radius 1.0 centered on it, in a plane
                        // parallel to world XY, so it can go out through a curve output.
                        var circle = new Circle(pt.Value, 1.0);
                        curves.Add(circle.ToNurbsCurve());
                    }
                    break;
            }

            return curves;
        }

        private List<Curve> ParsePolygonCoords(JToken coordinates)
        {
            // Each ring becomes its own closed polyline curve. Holes are not joined to their outer
            // ring, so a polygon with one hole gives two curves.
            var curves = new List<Curve>();
            
            // Each ring in the polygon
            foreach (var ring in coordinates)
            {
                var pts = new List<Point3d>();
                
                foreach (var coord in ring)
                {
                    // Entries that are not arrays of at least two values are skipped without
                    // notice. A third value becomes Z; otherwise Z is 0.
                    if (coord is JArray arr && arr.Count >= 2)
                    {
                        double x = arr[0].Value<double>();
                        double y = arr[1].Value<double>();
                        double z = arr.Count > 2 ? arr[2].Value<double>() : 0;
                        pts.Add(new Point3d(x, y, z));
                    }
                }

                // A ring needs three valid points to be kept; otherwise it is dropped without
                // notice.
                if (pts.Count >= 3)
                {
                    // Close the polygon
                    if (pts[0].DistanceTo(pts[pts.Count - 1]) > 0.001)
                        pts.Add(pts[0]);
                    
                    // The first point is repeated only when first and last are more than 0.001
                    // apart, so rings that are already closed get no duplicate point.
                    var polyline = new Polyline(pts);
                    curves.Add(polyline.ToNurbsCurve());
                }
            }

            return curves;
        }

        private Curve ParseLineStringCoords(JToken coordinates)
        {
            // Uses the same point rules as polygon rings but leaves the line open. It returns null
            // with fewer than two valid points, which callers test for.
            var pts = new List<Point3d>();
            
            foreach (var coord in coordinates)
            {
                if (coord is JArray arr && arr.Count >= 2)
                {
                    double x = arr[0].Value<double>();
                    double y = arr[1].Value<double>();
                    double z = arr.Count > 2 ? arr[2].Value<double>() : 0;
                    pts.Add(new Point3d(x, y, z));
                }
            }

            if (pts.Count >= 2)
            {
                var polyline = new Polyline(pts);
                return polyline.ToNurbsCurve();
            }

            return null;
        }

        private Point3d? ParsePointCoords(JToken coordinates)
        {
            // Returns null unless coordinates is a single array of at least two values.
            if (coordinates is JArray arr && arr.Count >= 2)
            {
                double x = arr[0].Value<double>();
                double y = arr[1].Value<double>();
                double z = arr.Count > 2 ? arr[2].Value<double>() : 0;
                return new Point3d(x, y, z);
            }
            return null;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Icons.LorviVex;

        /// <summary>
        /// Saved definitions find the component by this GUID, so it must stay unchanged for
        /// existing files to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e5f6a7b8-c9d0-1234-ef01-567890123456");
    }
}
