// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI alarms (analog, discrete) and alarm classes.
namespace Siemens.Engineering.HmiUnified.HmiAlarm
{
    public class HmiAlarmClass : EngineeringObject
    {
        internal HmiAlarmClass()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiAlarmClassComposition : Composition<HmiAlarmClass>
    {
        internal HmiAlarmClassComposition()
        {
        }
    }

    public class HmiAnalogAlarm : EngineeringObject
    {
        internal HmiAnalogAlarm()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiAnalogAlarmComposition : Composition<HmiAnalogAlarm>
    {
        internal HmiAnalogAlarmComposition()
        {
        }
    }

    public class HmiDiscreteAlarm : EngineeringObject
    {
        internal HmiDiscreteAlarm()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiDiscreteAlarmComposition : Composition<HmiDiscreteAlarm>
    {
        internal HmiDiscreteAlarmComposition()
        {
        }
    }
}
