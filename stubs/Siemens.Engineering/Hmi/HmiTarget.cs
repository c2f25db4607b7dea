// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI target (HmiTarget) with its folders and compositions.
using System;
using System.IO;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.TextGraphicList;

namespace Siemens.Engineering.Hmi
{
    public class HmiTarget : Siemens.Engineering.HW.Software
    {
        internal HmiTarget()
        {
        }

        public ConnectionComposition Connections => Composition<ConnectionComposition>("Connections");

        public CycleComposition Cycles => Composition<CycleComposition>("Cycles");

        public VBScriptFolder VBScriptFolder => Child<VBScriptSystemFolder>("VBScriptFolder");

        public ScreenFolder ScreenFolder => Child<ScreenSystemFolder>("ScreenFolder");

        public ScreenGlobalElements ScreenGlobalElements => Child<ScreenGlobalElements>("ScreenGlobalElements");

        public ScreenOverview ScreenOverview => Child<ScreenOverview>("ScreenOverview");

        public ScreenPopupFolder ScreenPopupFolder => Child<ScreenPopupSystemFolder>("ScreenPopupFolder");

        public ScreenSlideinSystemFolder ScreenSlideinFolder => Child<ScreenSlideinSystemFolder>("ScreenSlideinFolder");

        public ScreenTemplateFolder ScreenTemplateFolder => Child<ScreenTemplateSystemFolder>("ScreenTemplateFolder");

        public TagFolder TagFolder => Child<TagSystemFolder>("TagFolder");

        public GraphicListComposition GraphicLists => Composition<GraphicListComposition>("GraphicLists");

        public TextListComposition TextLists => Composition<TextListComposition>("TextLists");

        public void ImportScreenGlobalElements(FileInfo path, ImportOptions options)
        {
            ReplaceChild("ScreenGlobalElements", HmiDocuments.Read<ScreenGlobalElements>(path, this));
        }

        public void ImportScreenOverview(FileInfo path, ImportOptions options)
        {
            ReplaceChild("ScreenOverview", HmiDocuments.Read<ScreenOverview>(path, this));
        }

        internal override object CreateService(Type serviceType)
        {
            return serviceType == typeof(ICompilable) ? new Compilable(this) : null;
        }

        private void ReplaceChild(string key, EngineeringObject item)
        {
            Children[key] = item;
            Modified();
        }
    }
}
