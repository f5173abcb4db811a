using System.Drawing;

namespace Telmetra.Tray.Properties
{
    /// <summary>
    /// The tray's icons, embedded from Resources/*.ico. Each is loaded once, so the status timer
    /// sets the same Icon objects on every tick.
    /// </summary>
    internal static class Resources
    {
        internal static readonly Icon icon_danger = Load("icon_danger");
        internal static readonly Icon icon_normal = Load("icon_normal");
        internal static readonly Icon icon_expired = Load("icon_expired");
        internal static readonly Icon icon_warning = Load("icon_warning");
        internal static readonly Icon icon_ok = Load("icon_ok");
        internal static readonly Icon icon_prog1 = Load("icon_prog1");
        internal static readonly Icon icon_prog2 = Load("icon_prog2");

        static Icon Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
