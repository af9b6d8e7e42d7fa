/*
 * Lets callers attach WCF endpoint behaviors to an added endpoint.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Oblerio.ToolCommunicationServer.RestService {
	public interface IServiceEndpoint {
		void AddBehavior(IEndpointBehavior behavior);
	}
}
