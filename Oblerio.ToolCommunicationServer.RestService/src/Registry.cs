/*
 * Records this service's URI in the Windows registry, in a volatile subkey named by the service
 * id, using the service GUID as the value name. It also reads and writes a semicolon-separated
 * list of allowed CORS origins under the install root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Oblerio.ToolCommunicationServer.RestService {
	public class Registry : BaseRegistry, IRegistry {
		public Registry(string id)
			: this(id, System.Guid.NewGuid()) {
		}

		public Registry(string serviceId, Guid serviceGuid) {
			this.ServiceId = serviceId;
			this.ServiceGuid = serviceGuid;
		}

		public string ServiceId { get; private set; }
		public Guid ServiceGuid { get; private set; }

		public void RegisterService(string serviceUri) {
			using (RegistryKey rootKey = CreateRegistryRoot()) {
				using (RegistryKey oblerioKey = rootKey.CreateSubKey(ServiceId, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile)) {
					foreach (string name in oblerioKey.GetValueNames()) {
						string value = oblerioKey.GetValue(name) as string;
						if (value == serviceUri) {
							oblerioKey.DeleteValue(name);
						}
					}
					oblerioKey.SetValue(ServiceGuid.ToString(), serviceUri);
				}
			}
		}

		public void UnregisterService() {
			using (RegistryKey rootKey = CreateRegistryRoot()) {
				using (RegistryKey oblerioKey = rootKey.CreateSubKey(ServiceId, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile)) {
					// Passing false means a missing value raises no error, so unregistering twice
					// or before any registration is harmless.
					oblerioKey.DeleteValue(ServiceGuid.ToString(), false);
				}
			}
		}

		public IEnumerable<string> GetAllowedAccessControlOrigins() {
			using (RegistryKey installRootKey = OpenInstalledRegistryRoot()) {
				string origins = installRootKey?.GetValue("AllowedAccessControlOrigins") as string;
				var result = origins?.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
				return result ?? Enumerable.Empty<string>();
			}
		}

		public void SetAllowedAccessControlOrigins(string allowedAccessControlOrigins) {
			using (RegistryKey installRootKey = CreateInstalledRegistryRoot()) {
				// When no install root key is available, the value is not written and nothing is
				// reported.
				if (installRootKey == null) {
					return;
				}
				installRootKey.SetValue("AllowedAccessControlOrigins", allowedAccessControlOrigins, RegistryValueKind.String);
			}
		}
	}
}
