/*
 * Keeps named wall-clock timings in static dictionaries that the whole process shares. ClockS
 * records a start time. ClockE adds the elapsed seconds to that name's running total and
 * increments its run count. Print and Log then report the total, count and average for each name.
 * Reset clears all four collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public class Clocks
    {
        static Dictionary<string, double> runTime = new Dictionary<string, double>();
        static Dictionary<string, int> countTime = new Dictionary<string, int>();
        static Dictionary<string, DateTime> startTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Records each name once, in the order it was first started, so Print lists timers in that
        /// order; Log walks runTime instead.
        /// </summary>
        static List<string> printOrder = new List<string>();

        public static void Clock(string timer, bool bStart)
        {
            if (bStart)
            {
                ClockS(timer);
            }
            else
            {
                ClockE(timer);
            }
        }

        public static void Reset()
        {
            runTime = new Dictionary<string, double>();
            countTime = new Dictionary<string, int>();
            startTime = new Dictionary<string, DateTime>();
            printOrder = new List<string>();
        }

        public static void ClockS(string timer)
        {
            // Starting a name again before ClockE replaces the earlier start time, so the
            // unfinished interval is dropped rather than counted.
            if (startTime.ContainsKey(timer))
            {
                startTime.Remove(timer);
            }
            if (!printOrder.Contains(timer))
            {
                printOrder.Add(timer);
            }
            startTime.Add(timer, DateTime.Now);
        }

        public static void ClockE(string timer)
        {
            TimeSpan time;
            double dTime;
            int count;
            DateTime stime;
            DateTime etime = DateTime.Now;

            // An end with no pending start records nothing, so it changes neither the total nor
            // the count.
            if (startTime.TryGetValue(timer, out stime))
            {
                time = etime - stime;
                if (runTime.TryGetValue(timer, out dTime))
                {
                    dTime = dTime + time.TotalSeconds;
                    runTime.Remove(timer);
                }
                else
                {
                    dTime = time.TotalSeconds;
                }
                runTime.Add(timer, dTime);

                if (countTime.TryGetValue(timer, out count))
                {
                    count++;
                    countTime.Remove(timer);
                }
                else
                {
                    count = 1;
                }
                countTime.Add(timer, count);

                // Clearing the start makes a second ClockE without a new ClockS do nothing.
                startTime.Remove(timer);
            }
        }

        public static void Print(bool onlySlow = false)
        {
            string results = "";
            double time;
            int count;

            foreach (string timer in printOrder)
            {
                if (runTime.TryGetValue(timer, out time))
                {
                    // With onlySlow set, only timers whose total exceeds one millisecond are
                    // shown; for example, a 0.0005-second total is skipped.
                    if (!onlySlow || (time > 0.001))
                    {
                        if (results != "")
                            results = results + "\n";
                        if (!countTime.TryGetValue(timer, out count)) count = 1;
                        // Each line reads "name: total, count, average"; for example, three runs
                        // totalling 1.5 seconds give "name: 1.5, 3, 0.5".
                        results = results + timer + ": " + time.ToString("0.####") + ", " + count.ToString() + ", " + (time / count).ToString("0.####");
                    }
                }
            }
            DMUtil.MessageBox(results);
        }

        public static void Log()
        {
            string results = "";
            int count;

            foreach (KeyValuePair<string, double> timer in runTime)
            {
                if (results != "")
                    results = results + "\n";
                if (!countTime.TryGetValue(timer.Key, out count)) count = 1;
                // Uses the same format as Print but covers every timed name in dictionary order,
                // with no slow filter.
                results = results + timer.Key + ": " + timer.Value.ToString("0.####") + ", " + count.ToString() + ", " + (timer.Value / count).ToString("0.####");
            }
            DesktopLog.Log(results);
        }
    }
}
