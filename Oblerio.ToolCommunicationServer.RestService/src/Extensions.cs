/*
 * Takes the first argument matching /ServiceId=hex or --ServiceId=hex, in any case, and parses its
 * GUID; with no match, a new random GUID is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblerio.ToolCommunicationServer.RestService {
	public static class Extensions {
		public static Guid ParseServiceGuid(this IEnumerable<string> args) {
			var re = new Regex(@"(?:\/|--)ServiceId=([a-fA-F0-9-]+)", RegexOptions.IgnoreCase);
			var match = args.Select(x => re.Match(x)).FirstOrDefault(x => x.Success);

			if (match == null) {
				return Guid.NewGuid();
			}
			return Guid.Parse(match.Groups[1].Value);
		}
	}
}
