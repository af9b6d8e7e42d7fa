/*
 * Read-side lookups for registered service instances and installed services, plus the records they
 * return: instance records pair service and instance ids, and installed-service records add a name
 * and an executable path.
 */
using System.Collections.Generic;

namespace Oblerio.ToolCommunicationServer.RestService {
	public interface IBaseRegistry {
		string FindServiceUri(string serviceId, string instanceId);
		IEnumerable<string> FindServiceInstanceIds(string serviceId);
		IEnumerable<ServiceInstanceInfo> FindServiceInstanceIds();
		IEnumerable<ServiceInfo> GetInstalledServices();
		ServiceInfo GetInstalledService(string serviceId);
	}

	public class ServiceInstanceInfo {
		public string ServiceId { get; set; }
		public string InstanceId { get; set; }
	}

	public class ServiceInfo {
		public string ServiceId { get; set; }
		public string ServiceName { get; set; }
		public string ExecutablePath { get; set; }
	}
}
