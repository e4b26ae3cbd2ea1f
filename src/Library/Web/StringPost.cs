using System.Collections.Generic;
using System.Text;
using System.Web;

namespace SolvaVo.Library.Web {
	/// <summary>
	/// An application/x-www-form-urlencoded body; values are URL-encoded in the post's encoding.
	/// </summary>
	public class StringPost {
		Encoding TheEncoding;
		StringBuilder Body = new StringBuilder();

		public StringPost() : this(Encoding.UTF8) {
		}

		public StringPost(Encoding encoding) {
			TheEncoding = encoding;
		}

		public void AddItem(string name, string value) {
			if (Body.Length > 0)
				Body.Append('&');
			Body.Append(name + "=" + HttpUtility.UrlEncode(value, TheEncoding));
		}

		public void AddItemRange(Dictionary<string, string> items) {
			foreach (KeyValuePair<string, string> item in items)
				AddItem(item.Key, item.Value);
		}

		/// <summary>
		/// Appends text as it is; the caller brings its own '&'.
		/// </summary>
		public void AddRawItems(string text) {
			Body.Append(text);
		}

		public void Clear() {
			Body.Clear();
		}

		public override string ToString() {
			return Body.ToString();
		}
	}
}
