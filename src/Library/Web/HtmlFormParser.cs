/*
 * Parses the forms of an HTML page with regular expressions and keeps, for each form, its inputs'
 * names and decoded values. Parse clears earlier results first, so the indexer gives only the
 * forms of the last page parsed, in page order.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace SolvaVo.Library.Web {
	/// <summary>
	/// Reads each form of a page, with the name and value of each of its inputs.
	/// </summary>
	public class HtmlFormParser {
		List<Form> Forms = new List<Form>();

		public Form this[int index] {
			get { return Forms[index]; }
		}

		public void Parse(ref string html) {
			Forms.Clear();
			foreach (Match form in Regex.Matches(html, @"<form\b.*?(</form>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
				Form ThisForm = new Form();
				foreach (Match input in Regex.Matches(form.Value, @"<input\b[^>]*>", RegexOptions.IgnoreCase)) {
					string name = Attribute(input.Value, "name");
					if (name != null)
						ThisForm.InputElements[name] = Attribute(input.Value, "value") ?? "";
				}
				Forms.Add(ThisForm);
			}
		}

		static string Attribute(string tag, string name) {
			// The value may be double-quoted, single-quoted or bare, and only one of groups 2 to 4
			// takes part, so joining them gives it: value='abc' yields abc.
			Match match = Regex.Match(tag, @"\s" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]*))", RegexOptions.IgnoreCase);
			if (!match.Success)
				return null;
			return WebUtility.HtmlDecode(match.Groups[2].Value + match.Groups[3].Value + match.Groups[4].Value);
		}

		public class Form {
			public Dictionary<string, string> InputElements = new Dictionary<string, string>();
		}
	}
}
