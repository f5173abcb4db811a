/*
 * A plain mutable hue, saturation and value triple whose fields are set directly or through the
 * constructor.
 */
namespace Telmetra.UI.Toolkit
{
    internal struct HsvColor
    {
        public double H;
        public double S;
        public double V;

        public HsvColor(double h, double s, double v)
        {
            H = h;
            S = s;
            V = v;
        }
    }
}
