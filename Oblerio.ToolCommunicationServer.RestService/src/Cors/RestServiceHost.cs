/*
 * Builds WCF contract descriptions that can carry CORS preflight support; the constructors only
 * forward to ServiceHost. With preflight requested, GetContract lifts the serializer item limit on
 * each operation and passes each to AddPreflightOperation. That method skips GET and one-way
 * operations and groups the rest by equivalent URI template, using a dictionary that exists for
 * one call. The first operation on a template gets an OPTIONS operation from
 * CreatePreflightOperation. Later operations on an equivalent template only add their HTTP method
 * to that operation's PreflightOperationBehavior.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService.Cors {
	public class RestServiceHost : ServiceHost {
		public RestServiceHost(Type serviceType, params Uri[] baseAddresses)
						: base(serviceType, baseAddresses) {
		}

		public RestServiceHost(object singletonInstance, params Uri[] baseAddresses) : base(singletonInstance, baseAddresses) {
		}

		/// <summary>
		/// Without preflight, the contract comes back exactly as ContractDescription built it, with
		/// no serializer change. With preflight, IConfigurator for example gains one operation:
		/// POST OpenProject yields OpenCorsPreflight on OPTIONS OpenProject, while GET OpenProject
		/// and GET doc are skipped.
		/// </summary>
		public static ContractDescription GetContract(Type serviceType, bool withPreflight) {
			ContractDescription originalContract = ContractDescription.GetContract(serviceType);

			if (!withPreflight) {
				return originalContract;
			}

			#region setting maximum number of items that can be serialize
			// Operations are copied to a separate list because AddPreflightOperation adds to
			// originalContract.Operations, which would otherwise change the collection while it is
			// being enumerated.
			List<OperationDescription> collectionCorsPreflights = new List<OperationDescription>();
			foreach (OperationDescription operation in originalContract.Operations) {
				DataContractSerializerOperationBehavior dataContractBehavior =
						operation.Behaviors.Find<DataContractSerializerOperationBehavior>();

				// Under Mono the contract has none, and one added here would replace the web formatter.
				if (dataContractBehavior != null) {
					// Lets object graphs of any item count be serialized instead of stopping at
					// the serializer's default limit.
					dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
				}
				collectionCorsPreflights.Add(operation);
			}
			#endregion

			// Lookups scan the keys with IsEquivalentTo rather than hashing, so structurally equal
			// templates such as items/{id} and items/{key} share one preflight operation.
			Dictionary<UriTemplate, IOperationBehavior> uriTemplates = new Dictionary<UriTemplate, IOperationBehavior>();

			foreach (OperationDescription operation in collectionCorsPreflights) {
				AddPreflightOperation(originalContract, operation, uriTemplates);
			}

			return originalContract;
		}

		private static void AddPreflightOperation(ContractDescription contract, OperationDescription operation,
				Dictionary<UriTemplate, IOperationBehavior> uriTemplates) {
			WebInvokeAttribute originalInvokeAttribute = operation.Behaviors.Find<WebInvokeAttribute>();
			// GET Operations are not required to be CORS Pre-Flight
			if (originalInvokeAttribute?.Method == WebRequestMethods.Http.Get || operation.Behaviors.Find<WebGetAttribute>() != null || operation.IsOneWay) {
				return;
			}

			UriTemplate originalUriTemplate;
			// Without an explicit template the operation name serves as the path, and without an
			// explicit method POST is assumed, matching WebInvoke's defaults.
			if ((originalInvokeAttribute != null) && (originalInvokeAttribute.UriTemplate != null)) {
				originalUriTemplate = new UriTemplate(originalInvokeAttribute.UriTemplate);
			}
			else {
				originalUriTemplate = new UriTemplate(operation.Name);
			}
			string originalMethod = (originalInvokeAttribute != null) && (originalInvokeAttribute.Method != null) ?
					originalInvokeAttribute.Method : WebRequestMethods.Http.Post;

			// Get an existing preflight operation, if one exists.
			UriTemplate existingTemplate = System.Linq.Enumerable.FirstOrDefault(uriTemplates.Keys, u => u.IsEquivalentTo(originalUriTemplate));

			// For example, with POST and PUT both on items/{id}, the second call finds the first
			// one's template and adds PUT to the same behavior, so one OPTIONS operation covers
			// both methods.
			if (existingTemplate != null) {
				PreflightOperationBehavior corsPreflight = uriTemplates[existingTemplate] as PreflightOperationBehavior;
				corsPreflight.AddAllowedMethod(originalMethod);
				return;
			}

			// The first destination of this uri, need to create the UIR + OPTIONS method.
			OperationDescription preflightOperation;
			PreflightOperationBehavior preflightBehavior;
			CreatePreflightOperation(operation, originalUriTemplate, originalMethod, contract,
					out preflightOperation, out preflightBehavior);

			// Save the URI for later in case we need to update an existing OPTIONS request
			uriTemplates.Add(originalUriTemplate, preflightBehavior);
			contract.Operations.Add(preflightOperation);
		}

		private static void CreatePreflightOperation(OperationDescription operation,
					UriTemplate originalUriTemplate,
					string originalMethod,
					ContractDescription contract,
					out OperationDescription preflightOperation,
					out PreflightOperationBehavior preflightOperationBehavior) {
			preflightOperation = new OperationDescription(operation.Name + CorsConstants.PreflightSuffix, contract);

			MessageDescription inputMessageDescription = new MessageDescription(operation.Messages[0].Action + CorsConstants.PreflightSuffix, MessageDirection.Input);
			preflightOperation.Messages.Add(inputMessageDescription);

			// UriTemplate can count on PathSegmentVariableNames and QueryValueVariableNames to keep the parameter
			if ((originalUriTemplate.PathSegmentVariableNames != null) && (originalUriTemplate.PathSegmentVariableNames.Count > 0)) {
				foreach (string variableName in originalUriTemplate.PathSegmentVariableNames) {
					inputMessageDescription.Body.Parts.Add(new MessagePartDescription(variableName, String.Empty) { Type = typeof(string) });
				}
			}
			if ((originalUriTemplate.QueryValueVariableNames != null) && (originalUriTemplate.QueryValueVariableNames.Count > 0)) {
				foreach (string variableName in originalUriTemplate.QueryValueVariableNames) {
					inputMessageDescription.Body.Parts.Add(new MessagePartDescription(variableName, String.Empty) { Type = typeof(string) });
				}
			}

			// Messages[1] is present because one-way operations, which have no output message,
			// were rejected before this method is called.
			MessageDescription outputMessageDescription = new MessageDescription(operation.Messages[1].Action + CorsConstants.PreflightSuffix, MessageDirection.Output);
			preflightOperation.Messages.Add(outputMessageDescription);
			WebInvokeAttribute webInvokeAttribute = new WebInvokeAttribute();
			webInvokeAttribute.UriTemplate = originalUriTemplate.ToString();
			webInvokeAttribute.Method = "OPTIONS";
			preflightOperation.Behaviors.Add(webInvokeAttribute);
			preflightOperation.Behaviors.Add(new DataContractSerializerOperationBehavior(preflightOperation));
			preflightOperationBehavior = new PreflightOperationBehavior(preflightOperation);
			// The first method is recorded here; later methods on an equivalent template are added
			// through the dictionary in AddPreflightOperation.
			preflightOperationBehavior.AddAllowedMethod(originalMethod);
			preflightOperation.Behaviors.Add(preflightOperationBehavior);
		}
	}
}
