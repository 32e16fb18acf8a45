/*
 * Fields-only state for one ember, with no methods, so callers read and write it directly.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxnoFen
{
    internal class Ember
    {
        public float Age, Life, Size, Wob, WobF;
        public float Hue;
        public float VX, VY;
        public float X, Y;
    }
}
