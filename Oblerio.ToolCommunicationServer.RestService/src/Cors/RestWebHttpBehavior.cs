/*
 * Configures WebHttpBehavior for JSON with automatic format selection, and turns a null origins
 * argument into an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	public class RestWebHttpBehavior : WebHttpBehavior {
		private List<string> _allowedOrigins;

		public RestWebHttpBehavior(IEnumerable<string> allowedOrigins = null) {
			this.AutomaticFormatSelectionEnabled = true;
			this.DefaultOutgoingRequestFormat = WebMessageFormat.Json;
			this.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
			_allowedOrigins = (allowedOrigins ?? Enumerable.Empty<string>()).ToList();
		}

		// Add a Message Inspector to enable our service to handle CORS requests.
		public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher) {
			base.ApplyDispatchBehavior(endpoint, endpointDispatcher);

			// After the standard dispatch setup, a CorsEnabledMessageInspector with the same
			// origins is attached only when the whole chain down to MessageInspectors is non-null;
			// otherwise no Access-Control-Allow-Origin header is ever added.
			if (endpointDispatcher != null) {
				if (endpointDispatcher.DispatchRuntime != null) {
					if (endpointDispatcher.DispatchRuntime.MessageInspectors != null) {
						endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CorsEnabledMessageInspector(_allowedOrigins));
					}
				}
			}
		}
	}
}
