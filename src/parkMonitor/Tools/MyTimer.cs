/*
 * Times a span with DateTime.Now: StartTiming followed by EndTiming records the interval, and
 * GetInterval returns a zero TimeSpan until EndTiming has run. IsInBetween and IsLonger compare
 * that span with counts multiplied by a unit in seconds. They share the displayed flag, so with
 * displayOnlyOnce either method fires only once per instance.
 */
using System;

namespace parkMonitor.tools
{
    class MyTimer
    {
        private DateTime startTime;
        private DateTime endTime;
        private Boolean recorded;
        private Boolean displayed;
        private int activationCount;
        private TimeSpan timeSpan;
        static public Boolean restart { get; set; }
        public Boolean rolledBack { get; set; }

        public MyTimer()
        {
            // restart is static, so constructing any MyTimer resets it for every instance.
            restart = false;
            recorded = false;
            displayed = false;
            rolledBack = false;
            activationCount = 0;
        }

        public void StartTiming()
        {
            // Clears only recorded; displayed and activationCount carry over.
            recorded = false;
            startTime = DateTime.Now;
        }

        public void EndTiming()
        {
            endTime = DateTime.Now;
            timeSpan = endTime - startTime;
            recorded = true;
        }

        public TimeSpan GetInterval()
        {
            if (recorded)
            {
                return timeSpan;
            }
            else
            {
                return new TimeSpan();
            }            
        }

        /// <summary>
        /// For example, minCount 2, maxCount 5 and secondsInUnit 60 give true for a span from 120
        /// to 300 seconds inclusive.
        /// </summary>
        public bool IsInBetween(int minCount, int maxCount, double secondsInUnit, Boolean displayOnlyOnce)
        {
            TimeSpan t = GetInterval();
            if (t.TotalSeconds >= minCount * secondsInUnit && t.TotalSeconds <= maxCount * secondsInUnit)
            {
                if (displayOnlyOnce && displayed)
                {
                    return false;
                }
                displayed = true;
                return true;
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// On success, the out value is the count after incrementing; otherwise it is the count
        /// before this call.
        /// </summary>
        public bool IsLonger(int minCount, double secondsInUnit, Boolean displayOnlyOnce, out int activationCount)
        {
            TimeSpan t = GetInterval();
            activationCount = this.activationCount;
            if ( t.TotalSeconds >= minCount * secondsInUnit)
            {
                if (displayOnlyOnce && displayed)
                {
                    return false;
                }
                this.activationCount += 1;
                activationCount = this.activationCount;
                displayed = true;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
