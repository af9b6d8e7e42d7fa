/*
 * A WCF operation behavior that makes one operation answer CORS preflight requests. It is built
 * around the preflight operation's description, and AddAllowedMethod collects the HTTP methods to
 * announce. When dispatching is set up, it installs a private invoker that skips parameter
 * serialization and builds a bodiless 200 reply itself. The invoker gets the same List instance as
 * the behavior, not a copy, so a method added at any time before a request is answered still
 * appears in that reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	public class PreflightOperationBehavior : IOperationBehavior {
		private readonly OperationDescription _preflightOperation;
		private readonly List<string> _allowedMethods = new List<string>();

		public PreflightOperationBehavior(OperationDescription preflightOperation) {
			this._preflightOperation = preflightOperation;
			// No service method stands behind the preflight operation, but Mono's dispatcher builds the default
			// invoker and formatter from the SyncMethod of every operation before the behaviors run.
			this._preflightOperation.SyncMethod = typeof(PreflightOperationInvoker).GetMethod(nameof(PreflightOperationInvoker.Preflight));
		}

		public void AddAllowedMethod(string method) {
			this._allowedMethods.Add(method);
		}

		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) {
		}

		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) {
		}

		// The invoker takes the request message and gives the reply message as they are.
		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
			dispatchOperation.DeserializeRequest = false;
			dispatchOperation.SerializeReply = false;
			// Messages[1] is the operation's reply message description, so the reply carries the
			// action WCF expects for this operation's output.
			dispatchOperation.Invoker = new PreflightOperationInvoker(this._preflightOperation.Messages[1].Action, this._allowedMethods);
		}

		public void Validate(OperationDescription operationDescription) {
		}

		private class PreflightOperationInvoker : IOperationInvoker {
			private readonly string _replyAction;
			private readonly List<string> _allowedMethods;

			public PreflightOperationInvoker(string replyAction, List<string> allowedMethods) {
				this._replyAction = replyAction;
				this._allowedMethods = allowedMethods;
			}

			public bool IsSynchronous { get { return true; } }

			public object[] AllocateInputs() {
				// One slot is enough because the raw request Message is the only input. Invoke
				// casts it back.
				return new object[1];
			}

			public object Invoke(object instance, object[] inputs, out object[] outputs) {
				// The reply is the whole result, so there are no out parameters to return.
				outputs = null;
				return Preflight((Message)inputs[0]);
			}

			// Answers the OPTIONS request with an empty reply; CorsEnabledMessageInspector adds the allowed origin.
			public Message Preflight(Message request) {
				// The cast assumes the request arrived over HTTP, which puts the HTTP request
				// property on the message.
				HttpRequestMessageProperty httpRequest = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
				// A missing header yields null, which the check below relies on to leave the
				// allow-headers header out.
				string requestHeaders = httpRequest.Headers[CorsConstants.AccessControlRequestHeaders];

				// MessageVersion.None gives a plain HTTP message with no SOAP envelope.
				Message reply = Message.CreateMessage(MessageVersion.None, this._replyAction);
				HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
				reply.Properties.Add(HttpResponseMessageProperty.Name, httpResponse);
				httpResponse.StatusCode = HttpStatusCode.OK;
				httpResponse.SuppressEntityBody = true;
				// For GET and POST the header reads "GET, POST". With no methods added it is sent
				// empty.
				httpResponse.Headers.Add(CorsConstants.AccessControlAllowMethods, String.Join(", ", this._allowedMethods));
				if (requestHeaders != null) {
					// Echoing the requested headers back lets through whatever headers the browser
					// asked to send.
					httpResponse.Headers.Add(CorsConstants.AccessControlAllowHeaders, requestHeaders);
				}
				return reply;
			}

			public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {
				// IsSynchronous is true, so the dispatcher takes Invoke and never this path.
				throw new NotSupportedException();
			}

			public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {
				throw new NotSupportedException();
			}
		}
	}
}
