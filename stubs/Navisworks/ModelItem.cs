// Stand-in for the Navisworks API (Navisworks is not on these machines): model items, their
// boxes and the geometry value types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class ModelItem
    {
        /// <summary>An item; geometry is its own box, null for a group without geometry.</summary>
        public ModelItem(string displayName, string classDisplayName, BoundingBox3D geometry = null)
        {
            DisplayName = displayName;
            ClassDisplayName = classDisplayName;
            Geometry = geometry;
        }

        public string DisplayName { get; }
        public string ClassDisplayName { get; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public bool IsHidden { get; set; }
        public bool IsRequired { get; set; }
        public BoundingBox3D Geometry { get; }
        public bool HasGeometry => Geometry != null;
        public List<ModelItem> Children { get; } = new List<ModelItem>();
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();

        public IEnumerable<ModelItem> DescendantsAndSelf =>
            new[] { this }.Concat(Children.SelectMany(c => c.DescendantsAndSelf));

        /// <summary>Its own box when it has geometry, else the union of its descendants' boxes.</summary>
        public BoundingBox3D BoundingBox()
        {
            if (HasGeometry) return Geometry;
            var boxes = Children.Select(c => c.BoundingBox()).Where(b => !b.IsEmpty).ToList();
            if (boxes.Count == 0) return new BoundingBox3D();
            return new BoundingBox3D(
                new Point3D(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                new Point3D(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)));
        }
    }

    public class ModelItemCollection : List<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) : base(items) { }
    }

    public class BoundingBox3D
    {
        /// <summary>The empty box.</summary>
        public BoundingBox3D() { }

        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty => Min == null;
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>A quaternion: A, B, C the vector part, D the scalar.</summary>
    public class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }
}
