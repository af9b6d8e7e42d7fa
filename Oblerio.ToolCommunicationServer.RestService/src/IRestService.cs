/*
 * Lifecycle and identity of a hosted REST service: start and stop it, and read its id, GUID, base
 * URI and bound port.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Oblerio.ToolCommunicationServer.RestService.Cors;

namespace Oblerio.ToolCommunicationServer.RestService {
	public interface IRestService : IDisposable {
		void Start();
		void Stop();
		string Id { get; }
		Guid Guid { get; }
		string Uri { get; }
		int OpenedPort { get; }
	}
}
