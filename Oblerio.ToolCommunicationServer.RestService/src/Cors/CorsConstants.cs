/*
 * Header names and values shared by the CORS inspector and the preflight builder; PreflightSuffix
 * is appended to operation and action names to name the generated OPTIONS operations.
 */
namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	public static class CorsConstants {
		public const string Origin = "Origin";
		public const string AccessControlAllowOrigin = "Access-Control-Allow-Origin";
		public const string AllowOriginAll = "*";

		public const string AccessControlRequestMethod = "Access-Control-Request-Method";
		public const string AccessControlRequestHeaders = "Access-Control-Request-Headers";

		public const string AccessControlAllowMethods = "Access-Control-Allow-Methods";
		public const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";

		public const string PreflightSuffix = "CorsPreflight";
	}
}
