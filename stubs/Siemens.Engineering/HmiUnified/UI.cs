// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI screens and screen groups.
namespace Siemens.Engineering.HmiUnified.UI.Base
{
    public abstract class HmiScreenBase : EngineeringObject
    {
        internal HmiScreenBase()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Screens
{
    public class HmiScreen : Siemens.Engineering.HmiUnified.UI.Base.HmiScreenBase
    {
        internal HmiScreen()
        {
        }
    }

    public class HmiScreenComposition : Composition<HmiScreen>
    {
        internal HmiScreenComposition()
        {
        }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.ScreenGroup
{
    using Siemens.Engineering.HmiUnified.UI.Screens;

    public class HmiScreenGroup : EngineeringObject
    {
        internal HmiScreenGroup()
        {
        }

        public string Name => NameValue;

        public HmiScreenGroupComposition Groups => Composition<HmiScreenGroupComposition>("Groups");

        public HmiScreenComposition Screens => Composition<HmiScreenComposition>("Screens");
    }

    public class HmiScreenGroupComposition : Composition<HmiScreenGroup>
    {
        internal HmiScreenGroupComposition()
        {
        }
    }
}
