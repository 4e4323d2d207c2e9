using UnityEngine;

namespace TimeDilation
{
    /// <summary>Per-frame driver: the client's asks for the host's day and the
    /// host's clock resync.</summary>
    public sealed class Runner : MonoBehaviour
    {
        void Update()
        {
            // The client's day comes from the host, so it asks while the day is
            // open without an answer yet, and again after a gap so a lost
            // message is repaired.
            if (Net.IsClientOnly)
            {
                Net.EnsureRegistered();
                if (!Net.Client.Applied && Net.Client.ShouldRequest(Time.realtimeSinceStartup))
                {
                    // Counted before sending, so ShouldRequest stops after the third ask.
                    Net.Client.Requests++;
                    Net.SendHello();
                }
                // Repeats every frame while the host stays silent, but after the first time it
                // changes nothing.
                if (Net.Client.HostSilent(Time.realtimeSinceStartup))
                    Dilation.DayEnded(); // the host won't say anything: no readout with nothing behind it
            }

            // Runs on every PC, and returns early on all but a host with a dilated day.
            ClockAssist.Tick();
        }
    }
}
