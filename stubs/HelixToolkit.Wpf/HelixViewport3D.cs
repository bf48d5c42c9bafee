// Stand-in for the WPF 3D toolkit's HelixViewport3D (HelixToolkit.Wpf): a control that shows a
// Viewport3D with a camera and a light, and exposes its 3D children.
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class HelixViewport3D : ContentControl
    {
        readonly Viewport3D viewport = new Viewport3D
        {
            Camera = new PerspectiveCamera(new Point3D(0, -40, 40), new Vector3D(0, 1, -1), new Vector3D(0, 0, 1), 45),
        };

        public HelixViewport3D()
        {
            viewport.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Colors.White, new Vector3D(-1, 1, -1)) });
            Content = viewport;
        }

        public Visual3DCollection Children => viewport.Children;
    }
}
