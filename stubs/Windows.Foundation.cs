// Stand-in for the Windows SDK types that the library uses (Windows.Foundation.Size and Point, and
// the namespace Windows.Graphics.Display); the package that holds them is not served here.
namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public override string ToString() => $"{Width},{Height}";
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override string ToString() => $"{X},{Y}";
    }
}

namespace Windows.Graphics.Display
{
}
