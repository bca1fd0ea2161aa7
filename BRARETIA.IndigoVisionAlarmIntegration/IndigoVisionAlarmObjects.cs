/*
 * Wraps a list of IndigoVisionAlarmInfo entries; the constructor starts it empty, so it is
 * non-null unless reassigned to null.
 */
using System.Collections.Generic;

namespace BRARETIA.IndigoVisionAlarmIntegration
{
    public class IndigoVisionAlarmObjects
    {

        public List<IndigoVisionAlarmInfo> IndigoVisionAlarms { get; set; }

        public IndigoVisionAlarmObjects()
        {
            IndigoVisionAlarms = new List<IndigoVisionAlarmInfo>();
        }

    }
}
