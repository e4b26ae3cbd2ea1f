/*
 * Exception type for a failed login; it adds only its message to Exception.
 */
using System;

namespace SolvaVo.App.FreeSMS {
	class LoginException : Exception {
		public LoginException(string message) : base(message) {
		}
	}
}
