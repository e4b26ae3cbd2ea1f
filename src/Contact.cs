/*
 * One address-book entry, which Program prints as group, name, phone number and memo, separated by
 * tabs.
 */
namespace SolvaVo.App.FreeSMS {
	class Contact {
		public string Group;
		public string Name;
		public string PhoneNumber;
		public string Memo;

		public Contact(string group, string name, string phoneNumber, string memo) {
			Group = group;
			Name = name;
			PhoneNumber = phoneNumber;
			Memo = memo;
		}
	}
}
