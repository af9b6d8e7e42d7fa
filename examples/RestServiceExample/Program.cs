/*
 * Hosts one configurator service over REST. ExampleConfigurator keeps the last opened project in
 * memory and renders the contract documentation on request. Main starts the service, prints its
 * URI and stops it when Enter is pressed.
 */
using System;
using System.IO;
using System.ServiceModel;
using Oblerio.ToolCommunicationServer.RestService;

namespace RestServiceExample {
	// The host program of a tool service: the configurator contract served over REST.
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	class ExampleConfigurator : RestServiceBase, IConfigurator {
		/// <summary>
		/// With a single service instance, this one field is shared by all requests. It stays null
		/// until Open is called.
		/// </summary>
		ProjectData _openProject;

		public ExampleConfigurator(string id) : base(id, typeof(IConfigurator)) {
		}

		public ResultItem Open(ProjectData request) {
			_openProject = request;
			return new ResultItem(ResultCode.Success);
		}

		public ProjectData GetOpenProject() {
			return _openProject;
		}

		public Stream GetApiDocumentationHtml() {
			// The documentation is generated again on each request.
			return new ContractDocumentationRenderer().Render(new ContractDocumenter().Document<IConfigurator>());
		}
	}

	class Program {
		static void Main(string[] args) {
			var service = new ExampleConfigurator("RestServiceExample");
			service.Start();
			Console.WriteLine("Listening on " + service.Uri);
			Console.WriteLine("Press Enter to stop.");
			Console.ReadLine();
			service.Stop();
		}
	}
}
