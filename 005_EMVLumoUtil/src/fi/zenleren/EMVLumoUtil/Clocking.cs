/*
 * Times intervals in milliseconds from Environment.TickCount and keeps the shortest and longest
 * seen. Start records a start only while the clock is stopped, so a second Start is ignored; End
 * computes the duration, updates the minimum and maximum, and stops the clock. If End is called
 * without a Start, it returns the previous duration and leaves the minimum and maximum unchanged.
 */
using System;

namespace fi.zenleren.EMVLumoUtil
{
    public class Clocking
    {
        bool	is_clocked = false;
        int		this_duration = 0;
        /// <summary>
        /// Starts at int.MaxValue so that the first measured duration always becomes the minimum.
        /// </summary>
        int		minDuration = int.MaxValue;
        int		maxDuration = 0;
        int		start;

        public Clocking()
        { }

        public void Start()
        {
            if (!is_clocked)
            {
                is_clocked = true;
                start = Environment.TickCount;
            }
        }
        public int End()
        {
            if (is_clocked)
            {
                // In the default unchecked context, this subtraction stays correct across a
                // TickCount wraparound, provided the interval is shorter than int.MaxValue
                // milliseconds.
                this_duration = Environment.TickCount - start;
                if (this_duration < minDuration)
                    minDuration = this_duration;
                if (this_duration > maxDuration)
                    maxDuration = this_duration;
                is_clocked = false;
            }
            return this_duration;
        }

        public int MinDuration
        {
            get { return minDuration; }
            set { minDuration = value; }
        }
        
        public int MaxDuration
        {
            get { return maxDuration; }
            set { maxDuration = value; }
        }
    }
}
