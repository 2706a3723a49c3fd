/*
 * Turns the bytes of a float32 GeoTIFF into one float grid per band, flipped so that row 0 is the
 * southern row, plus the model-space north-west corner and cell size taken from ModelPixelScale
 * and ModelTiepoint. The static constructor installs a tag extender before Parse can run, so
 * LibTiff knows both tags when Parse reads them. Parse fills a GeoTiffData scanline by scanline,
 * and GeoTiffData then maps a row and column to a value or to the model coordinates of that cell's
 * centre.
 */
using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;

namespace LorviVex
{
    /// <summary>
    /// A decoded coverage: one float grid per band, rows from south to north.
    /// </summary>
    public class GeoTiffData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int BandCount { get; set; }

        /// <summary>
        /// Values[band][row * Width + col], row 0 the southern row.
        /// </summary>
        public float[][] Values { get; set; }

        /// <summary>
        /// Model coordinates of the grid's north-west corner, and the cell size.
        /// </summary>
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }

        public float GetValue(int band, int row, int col)
        {
            // Row-major index: with Width 5, row 2 col 1 reads element 11; col must stay below
            // Width, since the flat index alone would run on into the next row.
            return Values[band][row * Width + col];
        }

        /// <summary>
        /// Model coordinates of a cell's centre.
        /// </summary>
        public void GetCellCenter(int row, int col, out double x, out double y)
        {
            x = OriginX + (col + 0.5) * CellWidth;
            // Rows count up from the south, so a cell centre lies Height - row - 0.5 cells below
            // OriginY: with Height 4 and CellHeight 20, row 0 sits 70 below and row 3 sits 10
            // below.
            y = OriginY - (Height - row - 0.5) * CellHeight;
        }
    }

    /// <summary>
    /// Reads float32 GeoTIFF coverages: one sample per band, the grid placed by ModelPixelScale and ModelTiepoint.
    /// </summary>
    public static class GeoTiffReader
    {
        /// <summary>
        /// The extender that was set before this one, kept so that RegisterGeoTiffTags can chain to
        /// it.
        /// </summary>
        private static readonly Tiff.TiffExtendProc parentExtender;

        static GeoTiffReader()
        {
            // The extender is process-wide in LibTiff and applies to every Tiff opened afterwards.
            parentExtender = Tiff.SetTagExtender(RegisterGeoTiffTags);
        }

        /// <summary>
        /// Makes the GeoTIFF tags known to LibTiff, which reads unknown tags only with a warning.
        /// </summary>
        private static void RegisterGeoTiffTags(Tiff tiff)
        {
            // Count -1 with passCount true registers variable-length arrays whose count travels
            // with the values, which is why Parse takes element 1 of GetField.
            tiff.MergeFieldInfo(new[]
            {
                new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale"),
                new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint")
            }, 2);
            parentExtender?.Invoke(tiff);
        }

        public static GeoTiffData Parse(byte[] bytes)
        {
            using (var tiff = Tiff.ClientOpen("coverage", "r", new MemoryStream(bytes), new TiffStream()))
            {
                if (tiff == null) throw new InvalidDataException("Not a TIFF file");

                // Element 0 is the count and element 1 the array; a file without either tag gives
                // null from GetField, and the indexing throws here.
                var scale = tiff.GetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG)[1].ToDoubleArray();
                var tiepoint = tiff.GetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG)[1].ToDoubleArray();
                // Example: tiepoint raster (2, 1) at model (500040, 6581060) with 20 m cells steps
                // back 40 west and 20 north, giving an origin of (500000, 6581080).
                var data = new GeoTiffData
                {
                    Width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(),
                    Height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt(),
                    BandCount = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt(),
                    CellWidth = scale[0],
                    CellHeight = scale[1],
                    // Tiepoint: raster (i, j) at model (x, y)
                    OriginX = tiepoint[3] - tiepoint[0] * scale[0],
                    OriginY = tiepoint[4] + tiepoint[1] * scale[1]
                };
                data.Values = Enumerable.Range(0, data.BandCount).Select(b => new float[data.Width * data.Height]).ToArray();

                // The file stores the northern row first, samples of a cell side by side
                var line = new byte[tiff.ScanlineSize()];
                for (int fileRow = 0; fileRow < data.Height; fileRow++)
                {
                    tiff.ReadScanline(line, fileRow);
                    // With Height 4, file row 0, the northern one, lands in row 3.
                    int row = data.Height - 1 - fileRow;
                    for (int col = 0; col < data.Width; col++)
                    {
                        for (int band = 0; band < data.BandCount; band++)
                        {
                            // Each sample takes 4 bytes: with 3 bands, col 2 band 1 starts at byte
                            // (2 * 3 + 1) * 4 = 28.
                            data.Values[band][row * data.Width + col] = BitConverter.ToSingle(line, (col * data.BandCount + band) * 4);
                        }
                    }
                }
                return data;
            }
        }
    }
}
