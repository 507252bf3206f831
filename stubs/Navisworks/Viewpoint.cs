// Stand-in for the Navisworks API (Navisworks is not on these machines): the camera and its
// section (clip) planes. Nothing is rendered.
namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Holds camera values as plain properties. Focal distance and linear speed read 0 until set,
    /// and the Has flags tell whether they were set. CreateCopy clones the viewpoint and gives the
    /// copy its own six-slot plane and enabled arrays.
    /// </summary>
    public enum ViewpointProjection { Perspective, Orthographic }

    public class Viewpoint
    {
        private double? focalDistance;
        private double? linearSpeed;

        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public ViewpointProjection Projection { get; set; }
        public double HeightField { get; set; }
        public ClipPlaneSet ClipPlanes { get; private set; } = new ClipPlaneSet();

        public bool HasFocalDistance => focalDistance.HasValue;
        public double FocalDistance
        {
            get => focalDistance ?? 0;
            set => focalDistance = value;
        }

        public bool HasLinearSpeed => linearSpeed.HasValue;
        public double LinearSpeed
        {
            get => linearSpeed ?? 0;
            set => linearSpeed = value;
        }

        public Viewpoint CreateCopy()
        {
            var copy = (Viewpoint)MemberwiseClone();
            copy.ClipPlanes = ClipPlanes.Copy();
            return copy;
        }
    }

    /// <summary>A plane n·p = distance; points beyond it are cut away.</summary>
    public class ClipPlane
    {
        public ClipPlane(double normalX, double normalY, double normalZ, double distance)
        {
            NormalX = normalX;
            NormalY = normalY;
            NormalZ = normalZ;
            Distance = distance;
        }

        public double NormalX { get; }
        public double NormalY { get; }
        public double NormalZ { get; }
        public double Distance { get; }
    }

    /// <summary>The viewpoint's six section planes, each with its own enabled flag.</summary>
    public class ClipPlaneSet
    {
        private ClipPlane[] planes = new ClipPlane[6];
        private bool[] enabled = new bool[6];

        public int Count => planes.Length;

        public void SetClipPlaneEnabled(int index, bool value) => enabled[index] = value;
        public bool IsClipPlaneEnabled(int index) => enabled[index];
        public void SetClipPlane(int index, ClipPlane plane) => planes[index] = plane;
        public ClipPlane GetClipPlane(int index) => planes[index];

        public void SetAllEnabled(bool value)
        {
            for (int i = 0; i < enabled.Length; i++) enabled[i] = value;
        }

        internal ClipPlaneSet Copy() =>
            new ClipPlaneSet { planes = (ClipPlane[])planes.Clone(), enabled = (bool[])enabled.Clone() };
    }
}
