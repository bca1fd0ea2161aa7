/*
 * Holds one alarm's name, numeric point id, integer state, message and text description as
 * settable properties.
 */
namespace BRARETIA.IndigoVisionAlarmIntegration
{
    public class DataInfo
    {
        public string AlarmName { get; set; }

        public int AlarmPointId { get; set; }

        public int AlarmState { get; set; }

        public string AlarmMessage { get; set; }

        public string AlarmTextDescription { get; set; }
    }
}
