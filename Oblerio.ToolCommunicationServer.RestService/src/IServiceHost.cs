/*
 * Endpoints are added first, with preflight operations optional, then the host is opened;
 * disposing releases it.
 */
using System;
using System.ServiceModel.Channels;

namespace Oblerio.ToolCommunicationServer.RestService {
	public interface IServiceHost : IDisposable {
		void Open();
		IServiceEndpoint AddServiceEndpoint(Type type, Binding binding, Uri address, bool withPreflight);
	}
}
