// Stand-in for the host: the RhinoCommon geometry types that the plug-in, the example and the tests call.
// They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d other)
        {
            return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
        }

        public override string ToString() => $"{X},{Y},{Z}";
    }

    /// <summary>
    /// A curve held as the points it runs through.
    /// </summary>
    public class Curve
    {
        public Curve(IEnumerable<Point3d> points)
        {
            Points = points.ToList();
        }

        public List<Point3d> Points { get; }

        public bool IsClosed => Points.Count > 2 && Points[0].DistanceTo(Points[Points.Count - 1]) < 1e-9;
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public Curve ToNurbsCurve() => new Curve(this);
    }

    public struct Circle
    {
        public Circle(Point3d center, double radius)
        {
            Center = center;
            Radius = radius;
        }

        public Point3d Center { get; }
        public double Radius { get; }

        /// <summary>
        /// The circle as a closed curve through 16 points on it.
        /// </summary>
        public Curve ToNurbsCurve()
        {
            var center = Center;
            var radius = Radius;
            return new Curve(Enumerable.Range(0, 17).Select(i => new Point3d(
                center.X + radius * Math.Cos(i * Math.PI / 8), center.Y + radius * Math.Sin(i * Math.PI / 8), center.Z)));
        }
    }

    public class MeshFaceList : List<int[]>
    {
        public int AddFace(int a, int b, int c, int d)
        {
            Add(new[] { a, b, c, d });
            return Count - 1;
        }
    }

    public class MeshVertexNormalList
    {
        /// <summary>
        /// Nothing is drawn here, so no normals are kept.
        /// </summary>
        public void ComputeNormals()
        {
        }
    }

    /// <summary>
    /// A quad mesh: vertices, faces as vertex indices and one colour per vertex.
    /// </summary>
    public class Mesh
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public List<Color> VertexColors { get; } = new List<Color>();
        public MeshVertexNormalList Normals { get; } = new MeshVertexNormalList();

        /// <summary>
        /// Drops the vertices that no face uses, with their colours, and renumbers the faces.
        /// </summary>
        public bool Compact()
        {
            var used = Faces.SelectMany(f => f).Distinct().OrderBy(i => i).ToList();
            var newIndex = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++) newIndex[used[i]] = i;
            var vertices = used.Select(i => Vertices[i]).ToList();
            var colors = used.Where(i => i < VertexColors.Count).Select(i => VertexColors[i]).ToList();
            Vertices.Clear();
            Vertices.AddRange(vertices);
            VertexColors.Clear();
            VertexColors.AddRange(colors);
            foreach (var face in Faces)
                for (int k = 0; k < face.Length; k++) face[k] = newIndex[face[k]];
            return true;
        }
    }
}
