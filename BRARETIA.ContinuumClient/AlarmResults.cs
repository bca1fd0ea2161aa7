/*
 * Result of one alarm read: the kept alarms, a status starting as NotSet, and an attached
 * exception.
 */
using System;
using System.Collections.Generic;

namespace BRARETIA.ContinuumClient
{
    public class AlarmResults
    {
        public List<Alarm> Alarms;
        public Status Status;
        public ApplicationException Exception;
        public AlarmResults()
        {
            Alarms = new List<Alarm>();
            Status = Status.NotSet;
        }
    }
}
