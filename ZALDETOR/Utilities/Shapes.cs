using System.Windows.Media;
using System.Windows.Shapes;

namespace ZALDETOR.Utilities
{
    /// <summary>
    /// Green tick drawn on a 16 x 16 grid and scaled to the control.
    /// </summary>
    public class Checkmark : Shape
    {
        public Checkmark()
        {
            Stroke = new SolidColorBrush(Color.FromRgb(46, 158, 68));
            StrokeThickness = 2;
            Stretch = Stretch.Uniform;
        }

        protected override Geometry DefiningGeometry => Geometry.Parse("M 2,8 L 6,12 L 14,3");
    }

    /// <summary>
    /// Red cross drawn on a 16 x 16 grid and scaled to the control.
    /// </summary>
    public class Cross : Shape
    {
        public Cross()
        {
            Stroke = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            StrokeThickness = 2;
            Stretch = Stretch.Uniform;
        }

        protected override Geometry DefiningGeometry => Geometry.Parse("M 3,3 L 13,13 M 13,3 L 3,13");
    }

    /// <summary>
    /// Orange question mark drawn on a 16 x 16 grid and scaled to the control.
    /// </summary>
    public class Questionmark : Shape
    {
        public Questionmark()
        {
            Stroke = new SolidColorBrush(Color.FromRgb(224, 138, 0));
            StrokeThickness = 2;
            Stretch = Stretch.Uniform;
        }

        protected override Geometry DefiningGeometry => Geometry.Parse("M 5,5 A 3,3 0 1 1 8,8 L 8,10 M 8,12 L 8,14");
    }
}
