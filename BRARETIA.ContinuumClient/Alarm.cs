/*
 * Plain data holder for one alarm row read from the alarm view; ContinuumAlarmItemReader fills
 * every property except Description, which stays null.
 */
using System;

namespace BRARETIA.ContinuumClient
{
    public class Alarm
    {
        public String PointName { get; set; }
        public String NotifyClassName { get; set; }
        public String AlarmName { get; set; }
        public DateTime TimeStamp { get; set; }
        public String MessageText { get; set; }
        public int FromState { get; set; }
        public int ToState { get; set; }
        public DateTime TimeOfLog { get; set; }
        public int Priority { get; set; }
        public String Description { get; set; }

    }
}
