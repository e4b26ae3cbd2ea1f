using System.Net;

namespace SolvaVo.App.FreeSMS {
	/// <summary>
	/// A carrier's website that sends text messages for a logged-in user.
	/// </summary>
	interface ISMSProvider {
		void ShowAboutDialog();
		void ShowSettingsDialog();
		WebProxy TheProxy { get; set; }
		bool SupportsHistory { get; }
		int BytesPerPage { get; }
		bool SupportsAddressBook { get; }
		string Name { get; }
		Contact[] GetAddressBook();
		SentHistory[] GetHistories();
		void Login(string id, string password);
		AccountStatistics GetStatus();
		void Send(SMS package);
	}
}
