/*
 * Declares the contract that most scripted objects share: the inherited list from IGetProperties,
 * a property read by name that returns object, a string property write that returns a ReturnCode,
 * Delete, and an identifier string.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    public interface IBaseScripting : IGetProperties
    {
        object GetProperty(
            string name
            );

        ReturnCode SetProperty(
            string name,
            string value
            );

        void Delete();

        string GetIdentifier();
    }
}
