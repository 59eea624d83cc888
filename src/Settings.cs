using System;
using System.Windows.Media;

namespace AIUsageMeter {
    /// <summary>
    /// Plain holder for user preferences. Defaults() is the only place initial values are set; a
    /// bare new Settings() leaves thresholds at 0 and strings null.
    /// </summary>
    public class Settings {
        public int Warn1 { get; set; }              // first warning %, turns orange
        public int Warn2 { get; set; }              // second warning %, turns red
        public bool Notify { get; set; }            // desktop notification crossing a limit upward
        public bool NotifyReset { get; set; }       // notification when quota is back (starts blinking)
        public int StaleMinutes { get; set; }       // after this, a "?" is prefixed
        public bool AlwaysOnTop { get; set; }
        public bool CheckUpdates { get; set; }
        public bool SessionView { get; set; }       // second columns/bars for latest Claude Code session
        public string SessionMode { get; set; }    // "latest" or "fullest"
        public int SwitchSeconds { get; set; }   // alternate between quota and session view, 0 = off
        /// <summary>
        /// Percent thresholds for session context, applied separately from Warn1/Warn2 which apply
        /// to quota.
        /// </summary>
        public int SessLevel1 { get; set; }      // session context blink thresholds
        public int SessLevel2 { get; set; }
        public bool Blink { get; set; }            // blink columns after quota is back
        public bool NotifyCompaction { get; set; } // notify when a session compacts context
        public string Layout { get; set; }           // "horizontal" or "vertical"
        public bool HasPosition { get; set; }        // false = first run, centered at top
        public double PosX { get; set; }
        public double PosY { get; set; }
        public string ColorOk { get; set; }
        public string ColorWarn { get; set; }
        public string ColorDanger { get; set; }

        /// <summary>
        /// Warn1 must stay below Warn2 for orange to appear before red; the defaults 80 and 95 keep
        /// that order.
        /// </summary>
        public static Settings Defaults() {
            return new Settings {
                Warn1 = 80, Warn2 = 95,
                Notify = true, NotifyReset = true, StaleMinutes = 60,
                AlwaysOnTop = true, CheckUpdates = true,
                SessionView = true, SessionMode = "latest", SwitchSeconds = 10, SessLevel1 = 80, SessLevel2 = 90, Blink = true,
                NotifyCompaction = true, Layout = "horizontal",
                ColorOk = "#3FB950", ColorWarn = "#F0883E", ColorDanger = "#F85149"
            };
        }
    }

    class Gauge {
        public string Title;
        public string Tip;
        /// <summary>
        /// Kept apart from Stale: null means nothing was ever read, while Stale means a value
        /// exists but is old.
        /// </summary>
        public double? Pct;          // null = no data yet
        public Brush Color;
        public bool Stale = false;   // data exists but it hasn't been refreshed for a while
        public bool Blink = false;   // just came back from a block
    }

    class SessionInfo {
        public string Id;
        public string Folder;         // cwd from most recent event
        public string Basis;          // "compaction" or "window"
        public double? ToCompact;     // null = not computable yet
        public DateTimeOffset? UpdatedAt;      // last file modification (API calls, token count)
        public DateTimeOffset? LastActiveAt;   // last conversation activity (user + assistant messages)
        public DateTimeOffset? CompactedAt;    // most recent compaction marker, if any
        public bool Ended;            // a session_meta exists but the newest meta is for another session
        /// <summary>
        /// Later of the two timestamps, with a missing one counted as MinValue. If both are null
        /// the result is MinValue, so such a session sorts as oldest.
        /// </summary>
        public DateTimeOffset LastSeen { get {
            DateTimeOffset updated = UpdatedAt ?? DateTimeOffset.MinValue, active = LastActiveAt ?? DateTimeOffset.MinValue;
            return updated > active ? updated : active;
        } }
    }

    /// <summary>
    /// One percentage sample with the time it was taken.
    /// </summary>
    class Reading { public DateTimeOffset At; public double Pct; }
}
