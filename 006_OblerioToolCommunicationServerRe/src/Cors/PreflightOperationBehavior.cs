using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	public class PreflightOperationBehavior : IOperationBehavior {
		private readonly OperationDescription _preflightOperation;
		private readonly List<string> _allowedMethods = new List<string>();

		public PreflightOperationBehavior(OperationDescription preflightOperation) {
			this._preflightOperation = preflightOperation;
			// No service method stands behind the preflight operation, but Mono's dispatcher builds the
			// default invoker and formatter from the SyncMethod of every operation before the behaviors run;
			// the invoker is replaced in ApplyDispatchBehavior.
			this._preflightOperation.SyncMethod = typeof(PreflightOperationInvoker).GetMethod(nameof(PreflightOperationInvoker.Preflight));
		}

		public void AddAllowedMethod(string method) {
			this._allowedMethods.Add(method);
		}

		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) {
		}

		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) {
		}

		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
			dispatchOperation.Invoker = new PreflightOperationInvoker(this._allowedMethods,
					operationDescription.Messages[0].Body.Parts.Count);
		}

		public void Validate(OperationDescription operationDescription) {
		}

		// Answers the OPTIONS request itself with an empty reply; CorsEnabledMessageInspector adds the allowed origin.
		private class PreflightOperationInvoker : IOperationInvoker {
			private readonly List<string> _allowedMethods;
			private readonly int _inputCount;

			public PreflightOperationInvoker(List<string> allowedMethods, int inputCount) {
				this._allowedMethods = allowedMethods;
				this._inputCount = inputCount;
			}

			public bool IsSynchronous { get { return true; } }

			public object[] AllocateInputs() {
				return new object[this._inputCount];
			}

			public object Invoke(object instance, object[] inputs, out object[] outputs) {
				outputs = new object[0];
				Preflight();
				return null;
			}

			public void Preflight() {
				string requestHeaders = WebOperationContext.Current.IncomingRequest.Headers[CorsConstants.AccessControlRequestHeaders];
				WebOperationContext.Current.OutgoingResponse.Headers.Add(CorsConstants.AccessControlAllowMethods, String.Join(", ", this._allowedMethods));
				if (requestHeaders != null) {
					WebOperationContext.Current.OutgoingResponse.Headers.Add(CorsConstants.AccessControlAllowHeaders, requestHeaders);
				}
			}

			public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {
				throw new NotSupportedException();
			}

			public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {
				throw new NotSupportedException();
			}
		}
	}
}
