/*
 * REST contract for a configurator: POST OpenProject sets the open project and GET OpenProject
 * reads it, both in JSON, while GET doc streams documentation; ResultCode gives success or error.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService {
	[ServiceContract]
	[ContractDocumentation("Provides basic configurator services.")]
	public interface IConfigurator {
		[ContractDocumentation("Opens a project in the configurator.")]
		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "OpenProject", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json)]
		ResultItem Open(ProjectData request);

		/// <summary>
		/// This shares the OpenProject template with Open; when preflight is enabled, only the POST
		/// gets an OPTIONS operation, because GET operations are skipped.
		/// </summary>
		[ContractDocumentation("Returns the project that is currently open in the configurator.")]
		[OperationContract]
		[WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "OpenProject", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json)]
		ProjectData GetOpenProject();

		[ContractDocumentation("Returns a human-readable version of the documentation for the services in this configurator.")]
		[OperationContract]
		[WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml, UriTemplate = "doc", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json)]
		Stream GetApiDocumentationHtml();

	}

	public enum ResultCode {
		Success = 0,
		Error = 1
	}
}
