/*
 * Adds this process's service identity, its registration and removal, and the allowed CORS
 * origins.
 */
using System;
using System.Collections.Generic;

namespace Oblerio.ToolCommunicationServer.RestService {
	public interface IRegistry : IBaseRegistry {
		string ServiceId { get; }
		Guid ServiceGuid { get; }
		void RegisterService(string serviceUri);
		void UnregisterService();
		IEnumerable<string> GetAllowedAccessControlOrigins();
	}
}
