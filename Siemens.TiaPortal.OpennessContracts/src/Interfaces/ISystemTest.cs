/*
 * System test contract: a name, export to a directory that returns a bool, and a scope set from an
 * OPC UA server address, interface type and interface folder path.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ISystemTest : IBaseScripting,
        IGetProperties
    {
        string GetName();


        bool Export(
            string targetDirectoryPath
            );

        void SetScope(
            string opcuaServerAddress,
            OpcuaServerInterfaces opcuaServerInterfaceType,
            string opcuaServerInterfaceFolderPath
            );
    }
}
