/*
 * Counts string-tagged occurrences per minute and writes them to the "statlogs" logger. add
 * increments a shared minute table and, on its first call, starts a one-minute timer. Each tick of
 * FlushCounter logs the minute table as JSON, adds it into an hourly table and clears it. Every
 * 60th tick also logs and clears the hourly totals. Both tables are static, so all callers in the
 * process share one set of counts.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace commons
{
    public class KCounter
    {
        /// <summary>
        /// Set inside the lock in add, so only the first call creates a timer; nothing in this
        /// class resets the flag.
        /// </summary>
        private static bool started = false;
        private static Dictionary<string, long> HourStat = new Dictionary<string, long>();
        private static Dictionary<string, long> MinuteStat = new Dictionary<string, long>();
        private static int count = 0;

        public static void add(string tag)
        {
            // MinuteStat is locked here and in the flush, which runs on a timer thread.
            lock (MinuteStat)
            {
                if(started == false)
                {
                    System.Timers.Timer timer = new System.Timers.Timer();
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(FlushCounter);
                    timer.Interval = 1000 * 60; //设置时间间隔，1分钟
                    timer.Enabled = true; //启动Timer
                    started = true;
                }
                try
                {
                    // A new tag starts at 1; e.g. three add("x") calls within one minute leave x=3
                    // for the next flush.
                    if (MinuteStat.ContainsKey(tag))
                    {
                        MinuteStat[tag] = MinuteStat[tag] + 1;
                    }
                    else
                    {
                        MinuteStat.Add(tag, 1);
                    }

                }
                catch (Exception e)
                {
                }
            }
        }

        private static void FlushCounter(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Counts ticks toward the hourly report and is reset to 0 once it reaches 60, so with
            // a one-minute interval the hour table sums 60 minute flushes.
            count = count + 1;
            lock (MinuteStat)
            {
                try
                {
                    KLogger.getLogger("statlogs").kinfo("分钟统计", KJsonTools.ObjectToJson(MinuteStat));
                    foreach (KeyValuePair<string, long> kvp in MinuteStat)
                    {
                        if (HourStat.ContainsKey(kvp.Key))
                        {
                            HourStat[kvp.Key] = HourStat[kvp.Key] + kvp.Value;
                        }
                        else
                        {
                            HourStat.Add(kvp.Key, kvp.Value);
                        }
                    }
                    MinuteStat.Clear();
                }
                catch (Exception err)
                {
                }
            }
            
            if(count % 60 == 0)
            {
                try
                {
                    KLogger.getLogger("statlogs").kinfo("小时统计", KJsonTools.ObjectToJson(HourStat));
                    HourStat.Clear();
                }
                catch (Exception err)
                {
                }
                count = 0;
            }
        }
    }
}
