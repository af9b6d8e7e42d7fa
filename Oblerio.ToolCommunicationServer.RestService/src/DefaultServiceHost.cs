/*
 * Wraps a RestServiceHost for one service instance and base URI behind IServiceHost.
 * AddServiceEndpoint gets the contract from RestServiceHost.GetContract, adds the endpoint to the
 * host description, and returns a wrapper so callers can attach behaviors before Open.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Oblerio.ToolCommunicationServer.RestService.Cors;

namespace Oblerio.ToolCommunicationServer.RestService {
	class DefaultServiceHost : IServiceHost {
		RestServiceHost _host;
		object _serviceImpl;
		Uri _uri;

		internal DefaultServiceHost(object serviceImpl, Uri uri) {
			_serviceImpl = serviceImpl;
			_uri = uri;
			_host = new RestServiceHost(_serviceImpl, _uri);
		}

		public void Dispose() {
			// A faulted host is aborted because Close throws on a faulted communication object;
			// clearing the field makes a repeated Dispose do nothing.
			if (_host?.State == CommunicationState.Faulted) {
				_host.Abort();
			} else if (_host != null) {
				_host.Close();
			}
			_host = null;
		}

		public void Open() {
			_host.Open();
		}

		public IServiceEndpoint AddServiceEndpoint(Type type, Binding binding, Uri address, bool withPreflight) {
			ServiceEndpoint endpoint = new ServiceEndpoint(RestServiceHost.GetContract(type, withPreflight), binding, new EndpointAddress(address));
			_host.Description.Endpoints.Add(endpoint);
			return new ServiceEndpointImpl(endpoint);
		}

		class ServiceEndpointImpl : IServiceEndpoint {
			ServiceEndpoint _endpoint;

			internal ServiceEndpointImpl(ServiceEndpoint serviceEndpoint) {
				_endpoint = serviceEndpoint;
			}

			public void AddBehavior(IEndpointBehavior behavior) {
				_endpoint.Behaviors.Add(behavior);
			}
		}
	}
}
