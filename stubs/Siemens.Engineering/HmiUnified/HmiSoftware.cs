// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI software (HmiSoftware) with its compositions.
using System;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HmiUnified.HmiAlarm;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.Scripts;
using Siemens.Engineering.HmiUnified.TextGraphicList;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace Siemens.Engineering.HmiUnified
{
    public class HmiSoftware : Siemens.Engineering.HW.Software
    {
        internal HmiSoftware()
        {
        }

        public HmiAlarmClassComposition AlarmClasses => Composition<HmiAlarmClassComposition>("AlarmClasses");

        public HmiAnalogAlarmComposition AnalogAlarms => Composition<HmiAnalogAlarmComposition>("AnalogAlarms");

        public HmiDiscreteAlarmComposition DiscreteAlarms => Composition<HmiDiscreteAlarmComposition>("DiscreteAlarms");

        public HmiConnectionComposition Connections => Composition<HmiConnectionComposition>("Connections");

        public HmiTagTableComposition TagTables => Composition<HmiTagTableComposition>("TagTables");

        public HmiTagTableGroupComposition TagTableGroups => Composition<HmiTagTableGroupComposition>("TagTableGroups");

        public HmiScriptModuleComposition Scripts => Composition<HmiScriptModuleComposition>("Scripts");

        public HmiTextListComposition HmiTextLists => Composition<HmiTextListComposition>("HmiTextLists");

        public HmiScreenGroupComposition ScreenGroups => Composition<HmiScreenGroupComposition>("ScreenGroups");

        public HmiScreenComposition Screens => Composition<HmiScreenComposition>("Screens");

        internal override object CreateService(Type serviceType)
        {
            return serviceType == typeof(ICompilable) ? new Compilable(this) : null;
        }
    }
}
