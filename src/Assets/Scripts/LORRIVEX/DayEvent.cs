using System;

namespace LORRIVEX
{
    /// <summary>
    /// Fires <see cref="onTriggered"/> once per day when the time of day passes <c>hour</c>.
    /// Feed it the current time and day (see DayManager) every frame through <see cref="CheckHasPassed"/>.
    /// If the first check already lies past the hour, that day does not fire.
    /// </summary>
    public class DayEvent
    {
        private readonly float hour;
        private int lastTriggeredDay;
        private bool initialized;

        public event Action onTriggered;

        public DayEvent(float hour)
        {
            this.hour = hour;
        }

        public bool CheckHasPassed(float timeOfDay, int day)
        {
            if (!initialized)
            {
                initialized = true;
                lastTriggeredDay = timeOfDay >= hour ? day : day - 1;
                return false;
            }

            if (timeOfDay < hour || lastTriggeredDay == day)
                return false;

            lastTriggeredDay = day;
            onTriggered?.Invoke();
            return true;
        }
    }
}
