/*
 * Hosts a service implementation, which is the instance itself unless another is given, as a REST
 * endpoint on localhost. It tries each port from StartPort to MaxPort until the host opens, then
 * registers the resulting URI under the registry's GUID. Subclasses change the scheme, port range,
 * message size, path or host factory through the virtual members. Uri and OpenedPort are set only
 * by a successful Start; Stop and Dispose close the host and remove the registration.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Oblerio.ToolCommunicationServer.RestService.Cors;

namespace Oblerio.ToolCommunicationServer.RestService {
	public class RestServiceBase : IRestService {
		readonly Type _rootInterface;
		protected readonly object _serviceImpl;
		protected IRegistry Registry { get; private set; }
		IServiceHost _host;

		protected RestServiceBase(string id, Type rootInterface, IRegistry registry = null)
			: this(id, rootInterface, null, registry) {
		}

		protected RestServiceBase(string id, Type rootInterface, object serviceImpl, IRegistry registry = null) {
			this.Id = id;
			_rootInterface = rootInterface;
			_serviceImpl = serviceImpl ?? this;
			// With no registry given, a new Registry keyed by the id is created with a random
			// GUID.
			this.Registry = registry ?? new Registry(id);
		}

		protected virtual bool IsHttps { get { return false; } }
		protected virtual int StartPort { get { return 12345; } }
		protected virtual int MaxPort { get { return 13000; } }
		protected virtual long MaxReceivedMessageSize { get { return 524288; /* 512kB */ } }
		protected virtual string VariableUriPart { get { return "api/v1/"; } }

		public void Start() {
			StartServer();
			this.Registry.RegisterService(Uri);
		}

		void StartServer() {
			// For example, if 12345 is taken, that host is disposed and 12346 is tried. An
			// address-in-use failure on MaxPort rethrows the original exception, and exceptions of
			// any other type propagate at once.
			for (int port = StartPort; port <= MaxPort; port++) {
				Uri baseUri = CreateBaseUri(port);

				_host = CreateServiceHost(baseUri);
				WebHttpBinding binding = CreateBinding();

				// The origins are read again on every attempt. A non-empty list turns on preflight
				// generation; an empty list turns it off, and the inspector then adds no
				// Allow-Origin header.
				var originsList = (Registry.GetAllowedAccessControlOrigins() ?? Enumerable.Empty<string>()).ToList();
				_host.AddServiceEndpoint(_rootInterface, binding, baseUri, originsList.Count != 0)
					.AddBehavior(new RestWebHttpBehavior(originsList));

				try {
					_host.Open();
					OpenedPort = port;
					Uri = baseUri.ToString();
				} catch (Exception e) when (e is AddressAlreadyInUseException || e is HttpListenerException
						|| (e as SocketException)?.SocketErrorCode == SocketError.AddressAlreadyInUse) {
					// Under Mono a port taken in this process raises HttpListenerException, one taken by another process SocketException.
					_host.Dispose();
					if (port == MaxPort)
						throw;
					continue;
				}
				break;
			}
		}

		protected virtual Uri CreateBaseUri(int port) {
			return new Uri($"{(IsHttps ? "https" : "http")}://localhost:{port}/{VariableUriPart}");
		}

		protected virtual IServiceHost CreateServiceHost(Uri uri) {
			return new DefaultServiceHost(_serviceImpl, uri);
		}

		protected virtual WebHttpBinding CreateBinding() {
			WebHttpBinding binding;
			if (IsHttps) {
				binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
				binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
			} else {
				binding = new WebHttpBinding(WebHttpSecurityMode.None);
			}
			// Exact comparison means requests must use the host name in the base URI, localhost.
			binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
			binding.MaxReceivedMessageSize = MaxReceivedMessageSize;
			binding.CrossDomainScriptAccessEnabled = false;
			return binding;
		}

		public void Stop() {
			if (_host != null) {
				_host.Dispose();
				_host = null;
			}
			// Unregistering runs even if Start never ran or the host was already disposed.
			Registry.UnregisterService();
		}

		public void Dispose() {
			Stop();
		}

		#region IRestService

		public string Id { get; private set; }

		/// <summary>
		/// The GUID comes from the registry, so it matches the value name used for registration.
		/// </summary>
		public Guid Guid { get { return this.Registry.ServiceGuid; } }
		public string Uri { get; private set; }

		public int OpenedPort { get; private set; }

		#endregion
	}
}
