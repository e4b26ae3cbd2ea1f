/*
 * Exception for a server response the code did not expect; its message ends with the URL in
 * parentheses, which Url also keeps.
 */
using System;

namespace SolvaVo.App.FreeSMS {
	class UnexpectedServerResponseException : Exception {
		public string Url;

		public UnexpectedServerResponseException(string url) : this("예상하지 못한 서버 응답입니다.", url) {
		}

		public UnexpectedServerResponseException(string message, string url) : base(message + " (" + url + ")") {
			Url = url;
		}
	}
}
