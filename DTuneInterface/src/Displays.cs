/*
 * Describes a display: an interface giving its id, desktop position, resolution, device name,
 * manufacturer and whether it is attached, with the mutable pixel classes Pos and Size carrying
 * its geometry.
 */
namespace DTuneInterface.Displays
{
    public interface IDisplayInfo
    {
        uint DispID { get; }
        uint GetMonitorIndex(uint dispId);
        Pos Position { get; }
        Size Resolution { get; }
        string DeviceName { get; }
        bool IsAttachedToDektop { get; }
        string Manufacturer { get; }
    }

    /// <summary>
    /// A desktop position in pixels.
    /// </summary>
    public class Pos
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// A size in pixels.
    /// </summary>
    public class Size
    {
        public uint width;
        public uint height;

        public Size()
        {
        }

        public Size(uint w, uint h)
        {
            width = w;
            height = h;
        }

        /// <summary>
        /// Copies both fields, so later changes to either Size leave the other as it was; a null
        /// other throws NullReferenceException.
        /// </summary>
        public Size(Size other)
        {
            width = other.width;
            height = other.height;
        }
    }
}
