using System;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// A deadline that is given in milliseconds from now and can be pushed forward.
    /// </summary>
    public class TimeOuts
    {
        private DateTime m_Deadline;

        /// <summary>Timed out at once until SetMilliSeconds gives it a deadline.</summary>
        public TimeOuts()
        {
        }

        public TimeOuts(int milliSeconds)
        {
            SetMilliSeconds(milliSeconds);
        }

        public void SetMilliSeconds(int milliSeconds)
        {
            m_Deadline = DateTime.UtcNow.AddMilliseconds(milliSeconds);
        }

        public bool HasTimedOut()
        {
            return DateTime.UtcNow >= m_Deadline;
        }
    }
}
