// Replacement for the maker's Common.Time library: the simulation clock and the frame's length, set
// by whoever drives the frames.
namespace Common.Time
{
    public class TimeManager
    {
        private static TimeManager instance = new TimeManager();

        public static TimeManager Get()
        {
            return instance;
        }

        // Simulation seconds since J2000 (2000-01-01T12:00:00Z).
        public double time;
    }

    public static class DeltaTimeManager
    {
        // Seconds of the last frame.
        public static float dt;
    }
}
