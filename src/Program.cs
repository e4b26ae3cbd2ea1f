/*
 * Command-line entry point that checks the argument count for the command and logs in to the KTF
 * provider, optionally through a proxy. It then runs one command and prints its result. Exit code
 * 0 means success, 2 means a usage error found before any request, and 1 means an exception, whose
 * message goes to standard error.
 */
using System;
using System.Net;
using System.Text;

namespace SolvaVo.App.FreeSMS {
	/// <summary>
	/// Logs in to the carrier, then shows the account's status, sends a message or lists the address book.
	/// </summary>
	class Program {
		public static int Main(string[] args) {
			// Makes code-page encodings such as EUC-KR, which SMS uses, available to
			// Encoding.GetEncoding.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			int first = args.Length > 1 && args[0] == "--proxy" ? 2 : 0;
			string command = args.Length > first ? args[first] : "";
			// Counts include the command word, and -1 makes an unknown command always fail the
			// check below.
			int count = command == "send" ? 6 : command == "status" || command == "addressbook" ? 3 : -1;
			if (args.Length - first != count) {
				Console.Error.WriteLine("usage: [--proxy URL] status ID PASSWORD | send ID PASSWORD MYNUMBER RECIPIENT MESSAGE | addressbook ID PASSWORD");
				return 2;
			}
			try {
				ISMSProvider provider = new KTF();
				if (first == 2)
					provider.TheProxy = new WebProxy(args[1]);
				provider.Login(args[first + 1], args[first + 2]);
				if (command == "status") {
					AccountStatistics status = provider.GetStatus();
					Console.WriteLine(string.Format("{0}: {1}, sent {2}, free messages left {3}", provider.Name, status.UserName, status.Used, status.Max));
				} else if (command == "send") {
					SMS message = new SMS(args[first + 3], new string[] { args[first + 4] }, args[first + 5], provider.BytesPerPage);
					provider.Send(message);
					Console.WriteLine(message.Pages.Length + " page(s) sent");
				} else {
					foreach (Contact contact in provider.GetAddressBook())
						Console.WriteLine(contact.Group + "\t" + contact.Name + "\t" + contact.PhoneNumber + "\t" + contact.Memo);
				}
				return 0;
			} catch (Exception ex) {
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
