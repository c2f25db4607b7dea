/*
 * Wraps one TIA Portal Openness engineering object behind the scripting contract, reading and
 * writing its attributes by name, reporting its identifier, deleting it and turning it into a
 * master copy. The object is fixed at construction, and every member reaches it through Instance,
 * with one logger shared by all of them. Engineering and non-recoverable Openness errors are
 * rethrown as OpennessAccessException, except in SetProperty, which logs failures and reports them
 * as a return code. Subclasses supply the actual deletion through InnerDelete. The parent helpers
 * climb IEngineeringObject.Parent links to collect group names or to find the owning PLC software
 * or external source group.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public abstract class BaseScripting : MarshalByRefObject, IBaseScripting
    {
        #region fields 
        /// <summary>
        /// Set once by Dispose(bool) and read only there, so repeated Dispose calls change nothing
        /// further.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// The constructor does not check this for null, and the members call it directly, so
        /// callers must pass a logger.
        /// </summary>
        private ILog _log;
        #endregion fields

        #region properties
        /// <summary>
        /// Assigned only in the constructor, which rejects null, so every member works on the same
        /// non-null object.
        /// </summary>
        private IEngineeringObject Instance { get; }
        #endregion properties

        #region constructors
        public BaseScripting(IEngineeringObject instance, ILog log)
        {
            _log = log;
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }
        #endregion constructors

        #region methods
        /// <summary>
        /// Returning null gives the remoting proxy an infinite lease, so a caller in another
        /// application domain can keep using this object without it being reclaimed.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IGetProperties
        /// <summary>
        /// Returns null for an unset attribute and the literal "no value" for an unsupported one.
        /// An Openness-typed value comes back as its ToString text, and any other value is returned
        /// unchanged.
        /// </summary>
        public object GetProperty(string name)
        {
            if (Instance == null)
            {
                throw new ArgumentNullException(nameof(Instance));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            try
            {
                _log.Info($"Getting property '{name}'...");

                var propertyValue = Instance.GetAttribute(name);
                if (propertyValue == null)
                {
                    _log.Debug($"Property '{name}' has no value.");
                    return null;
                }

                var type = propertyValue.GetType();
                // Example: an enum value whose type lives in a Siemens.Engineering namespace comes
                // back as its name string, while an int attribute comes back as a boxed int. A
                // type in the global namespace has a null Namespace and is returned as is.
                if (type.Namespace != null && type.Namespace.StartsWith("Siemens.Engineering", StringComparison.Ordinal))
                {
                    _log.Debug($"Got property '{name}'.");
                    return propertyValue.ToString();
                }

                _log.Debug($"Got property '{name}' with value '{propertyValue}' for instance of type {Instance.GetType().FullName}.");
                return propertyValue;
            }
            catch (EngineeringNotSupportedException)
            {
                _log.Debug($"Property '{name}' is not supported.");
                // This sentinel string lets callers tell an unsupported attribute apart from one
                // that is supported but has no value (null).
                return "no value";
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The wrapper carries only the trimmed message; a null message passes through as
                // null.
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Converts the text to the runtime type of the attribute's current value before writing
        /// it. Example: a bool attribute with "True" becomes true through Convert.ChangeType, and
        /// an enum is parsed by name, ignoring case.
        /// </summary>
        public ReturnCode SetProperty(string name, string value)
        {
            ReturnCode retCode = ReturnCode.InvalidArgument;
            if (Instance == null)
            {
                throw new ArgumentNullException(nameof(Instance));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            try
            {
                _log.Info($"Setting property '{name}'...");
                // The current value's type drives the conversion. If the attribute is currently
                // null, GetType throws, and the general catch below reports InvalidArgument.
                var oldValue = Instance.GetAttribute(name);
                Type attributeType = oldValue.GetType();

                object newValue;
                if (attributeType.IsEnum)
                {
                    newValue = Enum.Parse(attributeType, value, true);
                }
                else if (attributeType == typeof(System.Drawing.Color))
                {
                    newValue = BasicHelper.ParseSimpleColor(value);
                }
                else
                {
                    newValue = Convert.ChangeType(value, attributeType);
                }

                Instance.SetAttribute(name, newValue);
                retCode = ReturnCode.Success;
                _log.Debug($"Set property '{name}' to value '{value}'");
                return retCode;
            }
            catch (InvalidCastException ex)
            {
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                retCode = ReturnCode.InvalidArgument;
            }
            catch (EngineeringNotSupportedException ex)
            {
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                retCode = ReturnCode.InvalidArgument;
            }
            catch (Exception ex)
            {
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                retCode = ReturnCode.InvalidArgument;
            }

            _log.Debug($"Setting property '{name}' finished with result: {retCode}");
            return retCode;
        }

        /// <summary>
        /// Names come in the order GetAttributeInfos yields them. They are names only, which can
        /// then be passed to GetProperty or SetProperty.
        /// </summary>
        public IReadOnlyList<string> GetProperties()
        {
            var propertyNames = new List<string>();
            try
            {
                _log.Info($"Retrieving properties...");
                var attributeInfos = Instance.GetAttributeInfos();
                foreach (var attributeInfo in attributeInfos)
                {
                    propertyNames.Add(attributeInfo.Name);
                }
                _log.Debug($"Retrieved {propertyNames.Count} properties.");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return propertyNames;
        }

        /// <summary>
        /// Walks up while each parent is a T and prepends its Name, so the list runs from outermost
        /// to innermost. Example: an object in group B inside group A under PLC software gives
        /// ["A", "B"]. The first parent that is not a T ends the walk. If T has no public Name
        /// property, levels are still climbed but nothing is added.
        /// </summary>
        public List<string> GetParentGroupName<T>(IEngineeringObject instance)
        {
            var returnPath = new List<string>();
            IEngineeringObject parent = instance.Parent;
            while (parent != null)
            {
                if (parent is T userGroupSoftware)
                {
                    PropertyInfo propSW = typeof(T).GetProperty("Name");
                    if (propSW != null)
                    {
                        string val = (string)propSW.GetValue(userGroupSoftware);
                        returnPath.Insert(0, val);
                    }
                    parent = (userGroupSoftware as IEngineeringObject).Parent;
                }
                else if (parent is Siemens.Engineering.SW.PlcSoftware)
                {
                    break;
                }
                else
                {
                    break;
                }
            }
            return returnPath;
        }

        /// <summary>
        /// Any parent that is not a T ends the walk, whether or not it is a P, so the result
        /// matches the one-type overload.
        /// </summary>
        public List<string> GetParentGroupName<T, P>(IEngineeringObject instance)
        {
            var returnPath = new List<string>();
            IEngineeringObject parent = instance.Parent;
            while (parent != null)
            {
                if (parent is T userGroupSoftware)
                {
                    PropertyInfo propSW = typeof(T).GetProperty("Name");
                    if (propSW != null)
                    {
                        string val = (string)propSW.GetValue(userGroupSoftware);
                        returnPath.Insert(0, val);
                    }
                    parent = (userGroupSoftware as IEngineeringObject).Parent;
                }
                else if (parent is P)
                {
                    break;
                }
                else
                {
                    break;
                }
            }
            return returnPath;
        }

        /// <summary>
        /// Checks ancestors only, never obj itself, and returns the nearest PlcSoftware, or null
        /// once the chain runs out.
        /// </summary>
        public Siemens.Engineering.SW.PlcSoftware GetTiaPLCSoftwareParent(IEngineeringObject obj)
        {
            if (obj.Parent == null)
                return null;
            if (obj.Parent is Siemens.Engineering.SW.PlcSoftware)
                return (Siemens.Engineering.SW.PlcSoftware)obj.Parent;
            else
                return GetTiaPLCSoftwareParent(obj.Parent);
        }

        /// <summary>
        /// The nearest ancestor that is a PlcSoftware, PlcUnit or PlcSafetyUnit decides whose
        /// ExternalSourceGroup comes back. The method returns null if the root is reached first.
        /// </summary>
        public PlcExternalSourceSystemGroup GetExternalSourceSystemGroupOverParent(IEngineeringObject obj)
        {
            if (obj.Parent == null)
                return null;
            if (obj.Parent is Siemens.Engineering.SW.PlcSoftware)
                return ((Siemens.Engineering.SW.PlcSoftware)obj.Parent).ExternalSourceGroup;
            else if (obj.Parent is Siemens.Engineering.SW.Units.PlcUnit)
                return ((Siemens.Engineering.SW.Units.PlcUnit)obj.Parent).ExternalSourceGroup;
            else if (obj.Parent is Siemens.Engineering.SW.Units.PlcSafetyUnit)
                return ((Siemens.Engineering.SW.Units.PlcSafetyUnit)obj.Parent).ExternalSourceGroup;
            else
                return GetExternalSourceSystemGroupOverParent(obj.Parent);
        }
        #endregion IGetProperties

        /// <summary>
        /// Exceptions from InnerDelete pass through unwrapped, and the closing log line is written
        /// only on success.
        /// </summary>
        public void Delete()
        {
            _log.Info("Deleting object...");
            InnerDelete();
            _log.Debug("Object deleted.");
        }

        /// <summary>
        /// Implemented by each subclass for its concrete Openness type, since deletion is not
        /// available on IEngineeringObject itself.
        /// </summary>
        protected abstract void InnerDelete();

        /// <summary>
        /// Asks the owning project's ObjectIdentifierProvider service for the identifier. If that
        /// service is missing, the method logs and returns an empty string instead of throwing.
        /// </summary>
        public string GetIdentifier()
        {
            try
            {
                _log.Info("Retrieving identifier...");
                var objectIdentifierProvider = BasicHelper.GetParentProject(Instance).GetService<ObjectIdentifierProvider>();
                if (objectIdentifierProvider != null)
                {
                    var identifier = objectIdentifierProvider.GetIdentifier(Instance);
                    _log.Debug($"Identifier retrieved: '{identifier}'");
                    return identifier;
                }

                _log.Error("ObjectIdentifierProvider service not available.");
                return string.Empty;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Returns null if the object is not an IMasterCopySource. Otherwise it creates the copy in
        /// the project library's root master copy folder, or in the folder that libraryFolderPath
        /// names beneath it. Every exception, including the InvalidOperationExceptions raised here,
        /// is rethrown as OpennessAccessException.
        /// </summary>
        public IMasterCopy CreateMasterCopy(string libraryFolderPath)
        {
            try
            {
                _log.Info($"Creating master copy (libraryFolderPath: '{libraryFolderPath}')...");

                if (!(Instance is Siemens.Engineering.Library.MasterCopies.IMasterCopySource masterCopySource))
                {
                    _log.Error($"The engineering object of type {Instance.GetType().FullName} does not implement IMasterCopySource and cannot be used to create a master copy.");
                    return null;
                }

                var project = BasicHelper.GetParentProject(Instance);
                if (project == null)
                {
                    throw new InvalidOperationException("Parent project could not be determined.");
                }

                var masterCopyFolder = project.ProjectLibrary?.MasterCopyFolder;

                if (!string.IsNullOrEmpty(libraryFolderPath))
                {
                    // The path is split into folder names, which are resolved, and created where
                    // missing, under the library's root master copy folder, replacing the root as
                    // the target.
                    var paths = BasicHelper.GetFolderStructure(libraryFolderPath);
                    masterCopyFolder = ImportHelper.CreateOrGetLibraryMasterCopyFolderStructure(project.ProjectLibrary?.MasterCopyFolder, paths.ToList());
                }

                if (masterCopyFolder == null)
                {
                    throw new InvalidOperationException("MasterCopyFolder is not available in the project library.");
                }

                var masterCopies = masterCopyFolder.MasterCopies;

                if (masterCopies == null)
                {
                    throw new InvalidOperationException("MasterCopies collection is not available.");
                }

                Siemens.Engineering.Library.MasterCopies.MasterCopy newMasterCopy = null;

                // A device item is copied as its whole containing Device. If no Device ancestor is
                // found, nothing is created and the method ends by returning null.
                if (Instance is DeviceItem deviceItem)
                {
                    var device = BasicHelper.GetParentObjectByType<Siemens.Engineering.HW.Device>(Instance);

                    if (device != null)
                    {
                        newMasterCopy = masterCopies.Create(device);
                    }
                }
                else
                {
                    newMasterCopy = masterCopies.Create(masterCopySource);
                }

                if (newMasterCopy != null)
                {
                    _log.Debug($"Master copy '{newMasterCopy.Name}' created successfully in library folder '{masterCopyFolder.Name}'.");
                    return new Implementations.MasterCopy(newMasterCopy);
                }
                else
                {
                    _log.Error($"Failed to create master copy for instance of type {Instance.GetType().FullName}.");
                }
            }
            catch (Exception ex)
            {
                var exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log?.Error("Error creating master copy.", exceptionToThrow);
                throw exceptionToThrow;
            }

            _log.Debug("Master copy creation finished without result.");
            return null;
        }

        #region IDisposable
        /// <summary>
        /// This only records disposal and frees no resources; subclasses can override it to release
        /// their own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        ~BaseScripting()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // After an explicit dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
        #endregion methods
    }
}
