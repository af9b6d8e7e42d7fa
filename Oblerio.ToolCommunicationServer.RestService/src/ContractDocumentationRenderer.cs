/*
 * Builds a single HTML page that documents service contracts, using the ContractInfo objects
 * produced by ContractDocumenter. The public Render sets the response content type, writes
 * everything into an in-memory stream and returns that stream rewound to its start. The private
 * overloads pass the output along: stream to writer to markup. WriteTypeDescription recurses into
 * data members and enum values, nesting each nested type's markup inside its parent's line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Renders contract documentations.
    /// </summary>
    public class ContractDocumentationRenderer
    {
        /// <summary>
        /// Renders contract documentation in HTML.
        /// </summary>
        /// <param name="contracts">The contracts to render.</param>
        /// <param name="title">An optional title to use.</param>
        /// <returns>An HTML stream with the rendered documentation.</returns>
        public Stream Render(IEnumerable<ContractInfo> contracts, string title = null)
        {
            var outStream = new MemoryStream();
            // Needs a current WCF web operation context; called outside a web request, Current is
            // null and this line throws.
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            // A null title falls back to the default heading, which is used both for the page
            // title and for the h1.
            Render(contracts, outStream, title ?? "Service API Documentation");
            // Rewinds the stream so the caller reads the HTML from the first byte instead of from
            // the end.
            outStream.Seek(0, SeekOrigin.Begin);
            return outStream;
        }

        private void Render(IEnumerable<ContractInfo> contracts, Stream stream, string title)
        {
            // The writer is flushed but never disposed, because disposing a StreamWriter also
            // closes the MemoryStream that Render returns.
            var streamWriter = new StreamWriter(stream);
            Render(contracts, streamWriter, title);
            streamWriter.Flush();
        }

        private void WriteCss(TextWriter writer)
        {
            // The stylesheet must be embedded under exactly this resource name; otherwise the
            // stream is null and the StreamReader constructor throws.
            using (var manifestStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "Oblerio.ToolCommunicationServer.RestService.ContractDocumentation.css"))
            {
                var reader = new StreamReader(manifestStream);
                var css = reader.ReadToEnd();
                writer.WriteLine(css);
            }
        }

        /// <summary>
        /// Writes the page as one group per contract URI, and within it one block per operation.
        /// Each block holds a heading, a description, a parameter list and a result section.
        /// </summary>
        private void Render(IEnumerable<ContractInfo> contracts, TextWriter writer, string title)
        {
            writer.WriteLine(@"<html><head><title>" + title + "</title>");
            writer.WriteLine(@"  <style>");

            WriteCss(writer);

            writer.WriteLine(@"  </style>");
            writer.WriteLine(@"</head><body>");
            writer.WriteLine(@"<h1>" + title + "</h1>");
            foreach (var contract in contracts)
            {
                writer.WriteLine(@"<span class=""contract-group"">");
                writer.WriteLine(@"<h2><span class=""uri"">" + contract.Uri + @"</span></h2>");
                foreach (var operation in contract.Operations)
                {
                    writer.WriteLine(@"<span class=""contract-operation"">");
                    var parameters = string.Join(
                        ", ",
                        operation.Parameters.Select(p => @"<span class=""param"">" + p.ParameterName + "</span>"));
                    // The lower-cased HTTP method becomes a CSS class, so "POST" is rendered with
                    // class "method-post" next to the plain "POST" text.
                    writer.WriteLine(@"<h3><span class=""method method-" + operation.Method.ToLower() + @""">" +
                                     operation.Method + @"</span> <span class=""uri"">" +
                                     contract.Uri + @"</span> <span class=""paramlist"">(" +
                                     parameters + @")</span> : <span class=""type"">" +
                                     operation.Result.TypeName + @"</span></h3>");
                    writer.WriteLine(@"<p><span class=""description"">" + operation.Description + @"</span></p>");
                    // The Parameters section is written only for operations that take at least one
                    // parameter.
                    if (operation.Parameters.Count > 0)
                    {
                        writer.WriteLine($@"<span class=""contract-operation-params"">");
                        writer.WriteLine($@"<h4>Parameters</h4>");
                        foreach (var param in operation.Parameters)
                        {
                            var embeddedTypeInfo = "";
                            // Expands the parameter's type only when it has data members or an
                            // enum value table. The nested markup is built in a StringWriter so it
                            // can be placed inline after the description.
                            if (param.Members.Count > 0 || param.Values != null)
                            {
                                using (var subWriter = new StringWriter())
                                {
                                    WriteTypeDescription(subWriter, param);
                                    embeddedTypeInfo = $@"<br/><span class=""type-block embedded-type-block"">{subWriter}</span>";
                                }
                            }
                            var paramText = @"<span class=""description member-description"">" +
                                            param.ParameterDescription + @"</span>" + embeddedTypeInfo;
                            writer.WriteLine(@"<span class=""member-line""><span class=""member-declaration"">" +
                                             @"<span class=""param"">" + param.ParameterName + @"</span>" +
                                             " : <span class=\"type\">" + param.TypeName + "</span>" +
                                             @"</span><br/>" + paramText + @"</span>");
                        }
                        writer.WriteLine($@"</span>");
                    }
                    // Operations whose result type is void get no Result section.
                    if (!operation.Result.IsVoid)
                    {
                        writer.WriteLine(@"<span class=""contract-operation-result type-block"">");
                        writer.WriteLine(@"<h4>Result</h4>");
                        WriteTypeDescription(writer, operation.Result);
                        writer.WriteLine(@"</span>");
                    }
                    writer.WriteLine(@"</span>");
                }
                writer.WriteLine(@"</span>");
            }
            writer.WriteLine(@"</body>");
        }

        /// <summary>
        /// Writes the type line and then one line per data member, recursing for nested members.
        /// The recursion ends because ContractStructInfo leaves Members empty for a type that is
        /// already being expanded higher up.
        /// </summary>
        private static void WriteTypeDescription(TextWriter writer, ContractStructInfo type)
        {
            writer.WriteLine(@"<span class=""type"">" + type.TypeName + @"</span> : <span class=""description"">" +
                             type.TypeDescription + @"</span>");
            foreach (var member in type.Members)
            {
                var embeddedTypeInfo = "";
                // Uses the same expansion rule as for parameters, so nested data contracts and
                // enums are shown inline at any depth.
                if (member.Members.Count > 0 || member.Values != null)
                {
                    using (var subWriter = new StringWriter())
                    {
                        WriteTypeDescription(subWriter, member);
                        embeddedTypeInfo = $@"<br/><span class=""type-block embedded-type-block"">{subWriter}</span>";
                    }
                }
                var memberText = @"<span class=""description member-description"">" +
                                 member.Description + @"</span>" + embeddedTypeInfo;
                writer.WriteLine(@"<span class=""member-line""><span class=""member-declaration"">" +
                                 @"<span class=""param"">" + member.MemberName + @"</span>" +
                                 " : <span class=\"type\">" + member.TypeName + "</span>" +
                                 @"</span><br/>" + memberText + @"</span>");
            }
            // Enum values are listed only when the type has no members; an enum member Success
            // with value 0 is written as "Success = 0".
            if (type.Members.Count == 0 && type.Values != null)
            {
                foreach (var value in type.Values)
                {
                    writer.WriteLine(@"<span class=""member-line""><span class=""member-declaration"">" +
                                 @"<span class=""param"">" + value.Key + @"</span>" +
                                 " = <span class=\"type\">" + value.Value + "</span>" +
                                 @"</span></span>");
                }
                
            }
        }
    }
}
