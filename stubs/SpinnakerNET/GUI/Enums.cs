// Stand-in for the SpinnakerNET camera SDK (a device; not served): the display rotations of the GUI and the
// drawing control interface its image displays implement.
namespace SpinnakerNET.GUI
{
    public enum RotationAngle { _0, _90, _180, _270 }

    public interface IDrawingControl
    {
    }
}
