// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Globalization;
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        Color() { }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
        public override string ToString() => IsValid ? $"{Red},{Green},{Blue}" : "invalid";
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) => (ProjectionLineColor, Halftone, IsSurfaceForegroundPatternVisible,
            IsSurfaceBackgroundPatternVisible, IsCutForegroundPatternVisible, IsCutBackgroundPatternVisible) =
            (other.ProjectionLineColor, other.Halftone, other.IsSurfaceForegroundPatternVisible, other.IsSurfaceBackgroundPatternVisible,
             other.IsCutForegroundPatternVisible, other.IsCutBackgroundPatternVisible);
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public bool Halftone { get; private set; }
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public bool IsCutBackgroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool v) { IsSurfaceBackgroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) { IsCutForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool v) { IsCutBackgroundPatternVisible = v; return this; }

        /// <summary>The settings that differ from no override (the journal's text).</summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (ProjectionLineColor.IsValid) parts.Add("color=" + ProjectionLineColor);
            if (Halftone) parts.Add("halftone=true");
            if (!IsSurfaceForegroundPatternVisible) parts.Add("surfaceForeground=false");
            if (!IsSurfaceBackgroundPatternVisible) parts.Add("surfaceBackground=false");
            if (!IsCutForegroundPatternVisible) parts.Add("cutForeground=false");
            if (!IsCutBackgroundPatternVisible) parts.Add("cutBackground=false");
            return parts.Count == 0 ? "no overrides" : string.Join(" ", parts);
        }
    }

    public partial class ReferenceArray : System.Collections.IEnumerable
    {
        internal readonly List<Reference> Items = new();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Reference this[int index] { get => Items[index]; set => Items[index] = value; }
        public void Append(Reference reference) => Items.Add(reference);
        public void Insert(Reference reference, int index) => Items.Insert(index, reference);
        public void Clear() => Items.Clear();
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class ModelCurveArray : System.Collections.IEnumerable
    {
        internal readonly List<ModelCurve> Items = new();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public ModelCurve this[int index] { get => Items[index]; set => Items[index] = value; }
        public void Append(ModelCurve curve) => Items.Add(curve);
        public void Clear() => Items.Clear();
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }
    public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }

    public partial class ImageExportOptions : IDisposable
    {
        IList<ElementId> views = new List<ElementId>();
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; } = ExportRange.VisibleRegionOfCurrentView;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int Zoom { get; set; } = 50;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) =>
            views = new List<ElementId>(viewsAndSheets ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("viewsAndSheets"));
        public IList<ElementId> GetViewsAndSheets() => new List<ElementId>(views);
        /// <summary>
        /// Dispose does nothing in this stub, unlike Revit, where disposing the options releases
        /// the object's native data.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Document
    {
        /// <summary>Writes a blank PNG (sized by PixelSize) at the options' FilePath.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (string.IsNullOrEmpty(options?.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file path is not valid.");
            if (options.ExportRange == ExportRange.SetOfViews && options.GetViewsAndSheets().Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No views or sheets to export.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.FilePath)));
            // Revit renders the chosen views, but this stub always writes one blank white
            // greyscale PNG square to FilePath. It ignores the views, zoom, resolution, fit
            // direction and HLRandWFViewsFileType, so the image is a PNG even when another file
            // type is set. Any PixelSize of zero or less still gives a 1-by-1 image.
            File.WriteAllBytes(options.FilePath, AnnotationUtil.BlankPng(Math.Max(1, options.PixelSize)));
        }
    }

    /// <summary>Helpers shared by the annotation stand-ins.</summary>
    internal static partial class AnnotationUtil
    {
        internal const double Tol = 1e-9;

        internal static string Pt(XYZ p) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);

        /// <summary>A white square PNG of size x size pixels (8-bit greyscale).</summary>
        internal static byte[] BlankPng(int size)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < size; y++) { raw.WriteByte(0); for (int x = 0; x < size; x++) raw.WriteByte(255); }
            var z = new MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(hdr, size);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(hdr.AsSpan(4), size);
            hdr[8] = 8; // bit depth; colour type 0 (greyscale)
            Chunk(png, "IHDR", hdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var b = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
            s.Write(b);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            uint c = 0xFFFFFFFF;
            foreach (byte x in td) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, ~c);
            s.Write(b);
        }
    }
}
