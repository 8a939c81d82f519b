using System;

namespace commons
{
    /// <summary>
    /// A unit of work that KThreadPool runs on one of its threads.
    /// </summary>
    public interface KJob
    {
        void execute();
    }

    /// <summary>
    /// State of a pool task: Ready once taken from the queue, Running while the job executes,
    /// Idle when it has finished and can be reclaimed.
    /// </summary>
    public enum KJobStatus
    {
        Idle,
        Ready,
        Running
    }
}
