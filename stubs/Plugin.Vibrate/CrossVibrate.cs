// Stand-in for Plugin.Vibrate (CrossVibrate.Current, IVibrate): there is no vibrator, so each call
// does nothing.
using System;
using Plugin.Vibrate.Abstractions;

namespace Plugin.Vibrate.Abstractions
{
    public interface IVibrate
    {
        void Vibration(int milliseconds = 500);
        void Vibration(TimeSpan? vibrateSpan = null);
    }
}

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        public static IVibrate Current { get; } = new NoVibrate();

        private class NoVibrate : IVibrate
        {
            public void Vibration(int milliseconds = 500)
            {
            }

            public void Vibration(TimeSpan? vibrateSpan = null)
            {
            }
        }
    }
}
