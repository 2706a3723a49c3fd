// Stand-in for the LorviVex web API, on loopback where --urls says. It serves the sites under data/:
// their feature collections as held, their grids encoded as float32 GeoTIFF, and climate summaries
// computed from their hourly observations. Every request needs X-API-Key equal to LORVIVEX_API_KEY.
using System.Globalization;
using System.Text.Json.Nodes;
using BitMiracle.LibTiff.Classic;

var app = WebApplication.CreateBuilder(args).Build();
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var apiKey = Environment.GetEnvironmentVariable("LORVIVEX_API_KEY");
string[] sectors = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(apiKey) || context.Request.Headers["X-API-Key"] != apiKey)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

// A site is a folder under data/; null when there is none
string? SiteDir(string id) => Directory.Exists(Path.Combine(dataDir, id)) ? Path.Combine(dataDir, id) : null;
JsonNode ReadJson(string dir, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, file)))!;

app.MapGet("/sites", () => Directory.GetDirectories(dataDir).Order()
    .Select(dir => new { id = Path.GetFileName(dir), name = (string?)ReadJson(dir, "layers.json")["name"] }));

app.MapGet("/sites/{id}/batch", (string id, string? collections) =>
{
    var dir = SiteDir(id);
    if (dir == null) return Results.NotFound();
    var held = ReadJson(dir, "layers.json")["collections"]!;
    var found = new JsonObject();
    foreach (var collection in (collections ?? "").Split(','))
    {
        if (held[collection] is JsonNode features) found[collection] = features.DeepClone();
    }
    return Results.Json(new JsonObject { ["collections"] = found });
});

app.MapGet("/sites/{id}/coverages/{coverageId}", (string id, string coverageId) =>
{
    var dir = SiteDir(id);
    var grid = dir == null ? null : ReadJson(dir, "coverages.json")[coverageId];
    return grid == null ? Results.NotFound() : Results.Bytes(EncodeGeoTiff(grid), "image/tiff");
});

app.MapGet("/sites/{id}/climate/{kind}", (string id, string kind) =>
{
    var dir = SiteDir(id);
    var weather = dir == null ? null : Path.Combine(dir, "weather.csv");
    // No climate for an unknown site or one without hourly observations
    if (!File.Exists(weather)) return Results.NotFound();
    // time, dry-bulb C, wet-bulb C, wind direction deg, wind speed m/s
    double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    var hours = File.ReadLines(weather).Skip(1).Select(line => line.Split(','))
        .Select(f => (time: DateTime.Parse(f[0], CultureInfo.InvariantCulture), dryBulb: Number(f[1]), wetBulb: Number(f[2]),
            direction: Number(f[3]), speed: Number(f[4])))
        .ToList();
    var dryBulbsDescending = hours.Select(h => h.dryBulb).OrderDescending().ToList();
    // Dry-bulb exceeded by the given fraction of hours
    double Exceeded(double fraction) => dryBulbsDescending[(int)(dryBulbsDescending.Count * fraction)];
    // 16 sectors of 22.5 deg, N centred on 0; speed bins 2 m/s wide, the last from 8 m/s up
    int Sector(double direction) => (int)Math.Floor((direction + 11.25) / 22.5) % 16;
    int SpeedBin(double speed) => Math.Min((int)(speed / 2), 4);

    switch (kind)
    {
        case "windrose":
            return Results.Json(new
            {
                bins = hours.GroupBy(h => (Sector(h.direction), SpeedBin(h.speed))).OrderBy(g => g.Key)
                    .Select(g => new { directionIndex = g.Key.Item1, speedBin = g.Key.Item2, frequencyPct = 100.0 * g.Count() / hours.Count }),
                summary = new
                {
                    avgWindSpeedMs = hours.Average(h => h.speed),
                    predominantDirection = sectors[hours.GroupBy(h => Sector(h.direction)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key]
                }
            });
        case "ashrae":
            var cooling004 = Exceeded(0.004);
            return Results.Json(new
            {
                designConditions = new
                {
                    cooling004,
                    cooling010 = Exceeded(0.01),
                    mcwb004 = hours.Where(h => h.dryBulb >= cooling004).Average(h => h.wetBulb),
                    extremeMax = dryBulbsDescending[0],
                    heating996 = Exceeded(0.996)
                }
            });
        case "assist-hours":
            return Results.Json(new
            {
                yearOverYear = hours.GroupBy(h => h.time.Year).OrderBy(g => g.Key)
                    .Select(g => new { year = g.Key, hoursAbove26C = g.Count(h => h.dryBulb > 26) })
            });
        default:
            return Results.NotFound();
    }
});

app.Run();

// A grid as float32 GeoTIFF, one band per sample: "x"/"y" the north-west corner in EPSG:3301 metres,
// "cell" the cell size, "bands" each a list of rows from north to south; no-data is -9999
static byte[] EncodeGeoTiff(JsonNode grid)
{
    var bands = grid["bands"]!.AsArray().Select(band => band!.AsArray().Select(row => row!.AsArray().Select(v => (float)v!).ToArray()).ToArray()).ToArray();
    int height = bands[0].Length, width = bands[0][0].Length;
    var cell = (double)grid["cell"]!;
    var stream = new MemoryStream();
    using (var tiff = Tiff.ClientOpen("coverage", "w", stream, new TiffStream()))
    {
        // LibTiff writes only the tags it knows: register ModelPixelScale and ModelTiepoint
        tiff.MergeFieldInfo(new[]
        {
            new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale"),
            new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint")
        }, 2);
        tiff.SetField(TiffTag.IMAGEWIDTH, width);
        tiff.SetField(TiffTag.IMAGELENGTH, height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, bands.Length);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 32);
        tiff.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
        tiff.SetField(TiffTag.ROWSPERSTRIP, height);
        tiff.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new[] { cell, cell, 0.0 });
        tiff.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new[] { 0, 0, 0, (double)grid["x"]!, (double)grid["y"]!, 0 });
        for (int row = 0; row < height; row++)
        {
            var line = new byte[width * bands.Length * 4];
            for (int col = 0; col < width; col++)
            {
                for (int band = 0; band < bands.Length; band++)
                {
                    BitConverter.GetBytes(bands[band][row][col]).CopyTo(line, (col * bands.Length + band) * 4);
                }
            }
            tiff.WriteScanline(line, row);
        }
    }
    return stream.ToArray();
}
