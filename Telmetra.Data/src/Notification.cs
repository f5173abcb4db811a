/*
 * Notification record with a type, title, message and tray flag; the four-argument constructor
 * fills those and leaves Id and Time at their defaults.
 */
using System;

namespace Telmetra.Data
{
    public class Notification
    {
        public Notification()
        {
        }

        public Notification(NotificationType type, String title, String mess, bool isTray)
        {
            Title = title;
            Message = mess;
            Type = type;
            IsTray = isTray;
        }

        public long Id { get; set; }
        public DateTime Time { get; set; }
        public NotificationType Type { get; set; }
        public String Title { get; set; }
        public String Message { get; set; }
        public bool IsTray { get; set; }
    }
}
