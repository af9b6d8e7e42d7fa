using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Collections.Generic;

namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	/// <summary>
	/// Echoes a browser's Origin back as Access-Control-Allow-Origin, but only when that origin is
	/// on the allow list.
	/// </summary>
	public class CorsEnabledMessageInspector : IDispatchMessageInspector {
		private readonly List<string> _allowedOrigins;

		public CorsEnabledMessageInspector(IEnumerable<string> allowedOrigins) {
			this._allowedOrigins = new List<string>(allowedOrigins);
		}

		public object AfterReceiveRequest(ref Message request, IClientChannel channel,
			System.ServiceModel.InstanceContext instanceContext) {

			// The below check to see if the 'Origin' key is present in the HTTP message header;
			// this tells us that the request came from a browser and requires CORS policy encforcement.
			// Non-CORS clients (like .NET clients in this case) simply ignore this step...

			string domain = ((HttpRequestMessageProperty) request.Properties[HttpRequestMessageProperty.Name]).Headers
					[CorsConstants.Origin];

			if (domain != null) {
				// An empty allow list rejects every browser origin, so no CORS header is added.
				if (this._allowedOrigins.Count == 0) {
					return null;
				}

				bool found = false;
				foreach (string allowed in this._allowedOrigins) {
					// Both sides are trimmed and compared ignoring case. A "*" entry still echoes
					// the request's own origin, not "*".
					if (allowed.Trim().Equals(domain.Trim(), StringComparison.InvariantCultureIgnoreCase)
							|| (allowed.Trim() == CorsConstants.AllowOriginAll)) {
						found = true;
						break;
					}
				}
				if (!found) {
					return null;
				}

				// Returning the origin domain URI from this method gets us access in the
				// BeforeSendReply method as the correlationState variable...
				return domain;
			}

			return null;
		}

		public void BeforeSendReply(ref Message reply, object correlationState) {
			// Null means there was no Origin header or it was rejected, so the reply stays
			// untouched.
			string domainHost = correlationState as string;
			if (domainHost != null) {
				HttpResponseMessageProperty httpHeader = null;
				// Reuse the existing response property so headers already set on the reply are
				// kept.
				if (reply.Properties.ContainsKey(HttpResponseMessageProperty.Name)) {
					httpHeader = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
				}
				else {
					httpHeader = new HttpResponseMessageProperty();
					reply.Properties.Add(HttpResponseMessageProperty.Name, httpHeader);
				}

				httpHeader.Headers.Add(CorsConstants.AccessControlAllowOrigin, domainHost);
			}
		}
	}
}
