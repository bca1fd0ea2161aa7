/*
 * Pairs an alarm name with its description as two settable strings.
 */
namespace BRARETIA.IndigoVisionAlarmIntegration
{
    public class IndigoVisionAlarmInfo
    {
        public string AlarmName { get; set; }

        public string AlarmDescription { get; set; }
    }
}
