/*
 * Holds a message's sender and recipients, and its text split into pages so that each page fits
 * the provider's byte limit when encoded as EUC-KR.
 */
using System.Collections.Generic;
using System.Text;

namespace SolvaVo.App.FreeSMS {
	class SMS {
		public string MyNumber;
		public string[] Recipients;
		public string[] Pages;

		/// <summary>
		/// Cuts the message into pages of at most bytesPerPage bytes in EUC-KR, between characters.
		/// </summary>
		public SMS(string myNumber, string[] recipients, string message, int bytesPerPage) {
			MyNumber = myNumber;
			Recipients = recipients;
			Encoding korean = Encoding.GetEncoding("EUC-KR");
			List<string> pages = new List<string>();
			int begin = 0;
			int bytes = 0;
			for (int i = 0; i < message.Length; i++) {
				int size = korean.GetByteCount(message.Substring(i, 1));
				// Closes the page before a character that would overflow it: with bytesPerPage 4,
				// AB한C gives AB한 and C. An empty message still gives one empty page.
				if (bytes + size > bytesPerPage) {
					pages.Add(message.Substring(begin, i - begin));
					begin = i;
					bytes = 0;
				}
				bytes += size;
			}
			pages.Add(message.Substring(begin));
			Pages = pages.ToArray();
		}
	}
}
