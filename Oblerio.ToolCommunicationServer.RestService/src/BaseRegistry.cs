/*
 * Looks up tool service registrations in two registry trees that share one subkey path. The
 * current user's tree, created on demand, has one subkey per service id; in it each value name is
 * an instance id and its string value is that instance's URI. The 32-bit view of the local machine
 * tree lists installed services as subkeys with Path and Name values. Every public method catches
 * all exceptions and returns null instead of throwing, so callers must expect null as well as
 * empty results.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Reads from the registry (to determine which Tool Services should be started).
    /// </summary>
    public class BaseRegistry : IBaseRegistry
    {
        /// <summary>
        /// Used as the root under HKEY_CURRENT_USER for requested instances and under the 32-bit
        /// HKEY_LOCAL_MACHINE view for installed services.
        /// </summary>
        private const string SubKeyBaseName = @"SOFTWARE\OBLERIO Software\OBLERIO Tool Gateway Service";

        /// <inheritdoc />
        public string FindServiceUri(string serviceId, string instanceId)
        {
            try
            {
                // CreateRegistryRoot creates the user root if it is absent, so even a lookup can
                // leave an empty key behind; the service subkey itself is only opened read-only.
                using (var registry = CreateRegistryRoot())
                using (var service = registry.OpenSubKey(serviceId, false))
                {
                    if (service == null)
                    {
                        return null;
                    }
                    // Only a non-empty string value counts as a URI: a DWORD or binary value, or
                    // an empty string under the instance id, gives the same null as a missing
                    // value.
                    if (!(service.GetValue(instanceId) is string value) ||
                        string.IsNullOrEmpty(value))
                    {
                        return null;
                    }

                    return value;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <inheritdoc />
        public IEnumerable<string> FindServiceInstanceIds(string serviceId)
        {
            // Filled inside the try, but returned only after the registry keys have been disposed.
            var instanceIds = new List<string>();
            try
            {
                using (var registry = CreateRegistryRoot())
                using (var service = registry.OpenSubKey(serviceId, false))
                {
                    if (service == null)
                    {
                        // A missing service subkey gives an empty sequence, while a registry
                        // failure gives null, so the two cases can be told apart.
                        return Enumerable.Empty<string>();
                    }
                    foreach (var valueName in service.GetValueNames())
                    {
                        // Applies the same non-empty string test as FindServiceUri, so every id
                        // listed here also resolves to a URI there, unless the registry changes in
                        // between.
                        if (service.GetValue(valueName) is string value &&
                            !string.IsNullOrEmpty(value))
                        {
                            instanceIds.Add(valueName);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return instanceIds;
        }

        /// <inheritdoc />
        public IEnumerable<ServiceInstanceInfo> FindServiceInstanceIds()
        {
            var instanceIds = new List<ServiceInstanceInfo>();
            try
            {
                using (var registry = CreateRegistryRoot())
                {
                    // Each subkey name under the user root is treated as a service id.
                    foreach (var serviceId in registry.GetSubKeyNames())
                    {
                        // Pairs every instance id of the service with its service id; for example,
                        // a service "S" with values "A" and "B" adds (S, A) and (S, B).
                        instanceIds.AddRange(FindServiceInstanceIds(serviceId)
                            .Select(x => new ServiceInstanceInfo { ServiceId = serviceId, InstanceId = x }));
                    }
                }
            }
            catch
            {
                return null;
            }
            return instanceIds;
        }

        /// <inheritdoc />
        public ServiceInfo GetInstalledService(string serviceId)
        {
            try
            {
                // If the installed root or the service subkey is missing, OpenSubKey or GetValue
                // is reached on null and throws, and the catch below turns that into null.
                using (var utilityRegistry = OpenInstalledRegistryRoot())
                using (var key = utilityRegistry.OpenSubKey(serviceId))
                {
                    // A missing Path or Name value leaves that property null rather than failing.
                    return new ServiceInfo
                    {
                        ServiceId = serviceId,
                        ExecutablePath = key.GetValue("Path")?.ToString(),
                        ServiceName = key.GetValue("Name")?.ToString()
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <inheritdoc />
        public IEnumerable<ServiceInfo> GetInstalledServices()
        {
            var services = new List<ServiceInfo>();
            try
            {
                using (var utilityRegistry = OpenInstalledRegistryRoot())
                {
                    foreach (var serviceId in utilityRegistry.GetSubKeyNames())
                    {
                        // Reopens the installed root for each subkey through GetInstalledService,
                        // so each entry comes from its own lookup.
                        services.Add(GetInstalledService(serviceId));
                    }
                }
            }
            catch
            {
                return null;
            }
            return services;
        }

        /// <summary>
        /// Open the registry root for installed services.
        /// </summary>
        /// <returns>The installed services registry key.</returns>
        protected static RegistryKey OpenInstalledRegistryRoot() => RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry32).OpenSubKey(SubKeyBaseName);

        /// <summary>
        /// Create the registry root for installed services.
        /// </summary>
        /// <returns>The installed services registry key.</returns>
        protected static RegistryKey CreateInstalledRegistryRoot() => RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry32).CreateSubKey(SubKeyBaseName);

        /// <summary>
        /// Create the registry for this utility.
        /// </summary>
        /// <returns>The utility's requested services-to-instances mapping. Might be new.</returns>
        protected static RegistryKey CreateRegistryRoot() => Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            SubKeyBaseName,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryOptions.None);
    }
}
