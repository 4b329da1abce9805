/*
 * Records one user action: when it happened, who did it and what, with a 24-hour time string.
 */
using System;

namespace alvatix
{
    public sealed class UserActionLog
    {
        public DateTime Time { get; set; }
        public string TimeText => Time.ToString("HH:mm:ss");
        public string Actor { get; set; } = "";
        public string Action { get; set; } = "";
    }
}
