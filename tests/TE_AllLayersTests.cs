using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using LorviVex.Components;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Xunit;

namespace LorviVex.Tests
{
    /// <summary>
    /// TE_AllLayers run once per test in the host stand-in, against the stand-in server and its sample sites.
    /// </summary>
    public class TE_AllLayersTests : IClassFixture<StandInServer>
    {
        /// <summary>
        /// Expected values are read from the same files that the server serves, so the checks
        /// follow the sample data.
        /// </summary>
        private static readonly string DataDir = Path.Combine(StandInServer.Root, "stubs/LorviVexServer/data");
        private readonly StandInServer server;

        public TE_AllLayersTests(StandInServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Runs one solution with the inputs wired as a user would.
        /// </summary>
        private TE_AllLayers Run(string site, string key = StandInServer.ApiKey)
        {
            var component = new TE_AllLayers();
            // Inputs go by index: 0 the server URL, 1 the key, 2 the site; a null site leaves the
            // choice to the component.
            component.Params.Input[0].VolatileData = server.Url;
            component.Params.Input[1].VolatileData = key;
            component.Params.Input[2].VolatileData = site;
            component.ComputeData();
            return component;
        }

        private static T Output<T>(TE_AllLayers component, string name)
        {
            // The cast must match the output's stored type exactly, such as List<Curve>, Mesh or a
            // boxed double; an unknown name makes Find return null and this throws.
            return (T)component.Params.Output.Find(p => p.Name == name).VolatileData;
        }

        private static Color ColorAt(Mesh mesh, double x, double y)
        {
            // The match is exact, so tests pass cell-centre coordinates; with no such vertex
            // FindIndex gives -1 and the indexer throws.
            return mesh.VertexColors[mesh.Vertices.FindIndex(v => v.X == x && v.Y == y)];
        }

        [Fact]
        public void SiteInputSelectsTheSiteAndDefaultsToTheFirst()
        {
            // The server lists site folders in sorted order, so the first one is paldiski-dc.
            var component = Run(null);
            Assert.Equal("paldiski-dc", Output<string>(component, "SelectedSite"));
            Assert.Equal(new[] { "paldiski-dc", "tartu-edge" }, Output<List<string>>(component, "AvailableSites"));
            Assert.Equal("tartu-edge", Output<string>(Run("tartu-edge"), "SelectedSite"));
        }

        [Theory]
        [InlineData("nowhere", StandInServer.ApiKey, "Site 'nowhere' not found")]
        [InlineData("paldiski-dc", "", "No API key")]
        [InlineData("paldiski-dc", "wrong-key", "Failed:")]
        public void UnknownSiteAndMissingOrWrongKeyAreErrors(string site, string key, string error)
        {
            // Clears the variable in the test process only; the server was given its own copy when
            // it started.
            Environment.SetEnvironmentVariable("LORVIVEX_API_KEY", null);
            var component = Run(site, key);
            // Exactly one error is expected, matched by prefix; a wrong key gets a 401 from the
            // server.
            Assert.StartsWith(error, Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            Assert.Null(Output<string>(component, "SelectedSite"));
        }

        [Fact]
        public void EachCurveOutputCarriesItsLayer()
        {
            var component = Run("paldiski-dc");
            var collections = JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "paldiski-dc/layers.json")))["collections"];
            // Each entry: collection name in layers.json, output name, expected number of curves.
            var layers = new[]
            {
                ("sites", "SiteBoundaries", 1), ("cadastral-units", "CadastralUnits", 4), ("buildable-areas", "BuildableAreas", 1),
                ("residential-zoning", "ResidentialZoning", 1), ("power-connections", "PowerConnections", 1),
                ("fiber-connections", "FiberConnections", 2), ("substations", "Substations", 1), ("transmission-lines", "TransmissionLines", 1),
                ("no-build-zones", "NoBuildZones", 1), ("restricted-zones", "RestrictedZones", 1), ("mir", "MaxInscribedRectangle", 1),
                ("height-contours", "HeightContours", 2), ("flood-zones", "FloodZones", 1), ("noise-categories", "NoiseCategories", 1),
                ("weather-stations", "WeatherStations", 1)
            };
            foreach (var (collection, output, curveCount) in layers)
            {
                var curves = Output<List<Curve>>(component, output);
                Assert.Equal(curveCount, curves.Count);
                // The layer's first coordinate lies on its first curve, or 1 m from it for a point's circle
                var first = collections[collection]["features"][0]["geometry"]["coordinates"];
                while (first[0] is JArray) first = first[0];
                // A coordinate pair without a third value is placed at Z 0.
                var point = new Point3d(first[0].Value<double>(), first[1].Value<double>(), first.Count() > 2 ? first[2].Value<double>() : 0);
                // The upper bound of just over 1 m lets a point's circle pass while still holding
                // rings and lines to their own vertices.
                Assert.InRange(curves[0].Points.Min(p => p.DistanceTo(point)), 0, 1.000001);
            }
            Assert.Equal("paldiski-dc: 20 features, 4 meshes", component.Message);
        }

        [Fact]
        public void GeometriesBecomeClosedRingsCirclesAndOneCurvePerPart()
        {
            var component = Run("paldiski-dc");
            // Buildable area's ring is open in the data
            var ring = Assert.Single(Output<List<Curve>>(component, "BuildableAreas"));
            Assert.True(ring.IsClosed);
            // The point count includes the closing point added to the open ring.
            Assert.Equal(5, ring.Points.Count);
            var circle = Assert.Single(Output<List<Curve>>(component, "Substations"));
            // Every point is 1 m from the substation, to 9 decimal places.
            Assert.All(circle.Points, p => Assert.Equal(1.0, p.DistanceTo(new Point3d(500220, 6581090, 0)), 9));
            // MultiPolygon: an outer ring, then an outer ring with a hole; MultiLineString: two lines
            var cadastral = Output<List<Curve>>(component, "CadastralUnits");
            // Taking Points[1].X of each curve also fixes the order in which parts, rings and
            // holes are output.
            Assert.Equal(new[] { 500050.0, 500100.0, 500070.0, 500140.0 }, cadastral.Select(c => c.Points[1].X));
            Assert.All(Output<List<Curve>>(component, "FiberConnections"), c => Assert.Equal(2, c.Points.Count));
        }

        [Fact]
        public void FeaturePropertiesAreOneJsonItemPerFeatureByLayer()
        {
            var tree = Output<DataTree<string>>(Run("paldiski-dc"), "FeatureProperties");
            // The first path index follows the layer order listed above (1 cadastral units, 11
            // height contours), and the second picks a feature within that layer.
            Assert.Equal(17, tree.BranchCount);
            Assert.Equal("51101:001:0002", JObject.Parse(Assert.Single(tree.Branch(new GH_Path(1, 1))))["code"]);
            Assert.Equal(14, JObject.Parse(Assert.Single(tree.Branch(new GH_Path(11, 1))))["elevation"].Value<int>());
        }

        [Fact]
        public void ElevationMeshSitsAtCellCentresWithoutNoDataCells()
        {
            var mesh = Output<Mesh>(Run("paldiski-dc"), "ElevationMesh");
            // North-west cell and the second cell of the southern row, in EPSG:3301 metres
            Assert.Contains(new Point3d(500010, 6581070, 14), mesh.Vertices);
            // The second expected vertex is the second cell of the southern row, so its Y is lower
            // than the north-west cell's 6581070.
            Assert.Contains(new Point3d(500030, 6581010, 11.5), mesh.Vertices);
            // 12 quads less the two that touch a no-data corner
            Assert.Equal(10, mesh.Faces.Count);
            // A no-data value of -9999 would fall below 11.5, so no face uses a no-data cell.
            Assert.All(mesh.Faces.SelectMany(f => f), i => Assert.True(mesh.Vertices[i].Z >= 11.5));
            Assert.Equal(Color.FromArgb(34, 139, 34), ColorAt(mesh, 500030, 6581010));
            Assert.Equal(Color.FromArgb(139, 90, 43), ColorAt(mesh, 500070, 6581070));
        }

        [Fact]
        public void CutFillMeshIsBlueForFillRedForCutGreyForNoData()
        {
            var mesh = Output<Mesh>(Run("paldiski-dc"), "CutFillMesh");
            var fill = ColorAt(mesh, 500030, 6581010);
            Assert.True(fill.B == 255 && fill.R < 255 && fill.G < 255);
            var cut = ColorAt(mesh, 500070, 6581070);
            Assert.True(cut.R == 255 && cut.G < 255 && cut.B < 255);
            // A no-data cell gets the same mid grey in the cut-and-fill mesh.
            Assert.Equal(Color.FromArgb(128, 128, 128), ColorAt(mesh, 500090, 6581070));
        }

        [Fact]
        public void NoiseMeshesColourDayAndNightBandsOnTheHeatScale()
        {
            var component = Run("paldiski-dc");
            // South-west cell: 45 dB by day, 30 dB by night, on the -20..80 dB scale
            Assert.Equal(Color.FromArgb(247, 255, 0), ColorAt(Output<Mesh>(component, "NoiseEmissionDay"), 500015, 6581005));
            Assert.Equal(Color.FromArgb(131, 255, 0), ColorAt(Output<Mesh>(component, "NoiseEmissionNight"), 500015, 6581005));
        }

        [Fact]
        public void SiteWithoutNoiseOrWeatherDataWarnsAndKeepsItsOtherOutputs()
        {
            var component = Run("tartu-edge");
            var warnings = component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
            // Warnings come in a fixed order: noise first, then climate.
            Assert.Equal(2, warnings.Count);
            Assert.StartsWith("Noise emission: ", warnings[0]);
            Assert.StartsWith("Climate data: ", warnings[1]);
            Assert.Null(Output<Mesh>(component, "NoiseEmissionDay"));
            Assert.Equal(12, Output<Mesh>(component, "ElevationMesh").Vertices.Count);
            Assert.Single(Output<List<Curve>>(component, "SiteBoundaries"));
            Assert.Equal("tartu-edge: 1 features, 2 meshes", component.Message);
        }

        [Fact]
        public void ClimateOutputsSummariseTheHourlyWeather()
        {
            var component = Run("paldiski-dc");
            var hours = File.ReadLines(Path.Combine(DataDir, "paldiski-dc/weather.csv")).Skip(1).Select(line => line.Split(',')).ToList();
            Assert.Equal(hours.Average(h => double.Parse(h[4])), Output<double>(component, "WindSpeedAvg"), 9);
            // SW is sector 10 of the server's 16; the path (10, 4) below is SW with speed bin 4,
            // since Math.Min((int)(speed / 2), 4) puts 8 m/s and up in bin 4.
            Assert.Equal("SW", Output<string>(component, "WindPredominant"));
            var wind = Output<DataTree<double>>(component, "WindFrequencies");
            // The server sends only the sector and speed pairs that occur, so there are 15
            // branches.
            Assert.Equal(15, wind.BranchCount);
            Assert.Equal(100, wind.AllData().Sum(), 9);
            // SW at 8 m/s and more: 2 of 24 hours
            Assert.Equal(100.0 * 2 / 24, Assert.Single(wind.Branch(new GH_Path(10, 4))), 9);
            Assert.Equal(hours.Max(h => double.Parse(h[1])), Output<double>(component, "ExtremeMaxTemp"));
            // 3 hours above 26 C in 2024, 5 in 2025
            Assert.Equal(4, Output<int>(component, "AssistHoursAbove26C"));
            var climate = JObject.Parse(Output<string>(component, "ClimateDataJSON"));
            // Keys and their order are fixed; the third is assistHours, unlike the server route
            // assist-hours.
            Assert.Equal(new[] { "windrose", "ashrae", "assistHours" }, climate.Properties().Select(p => p.Name));
        }
    }
}
