/*
 * Carries an account's status; Program prints Used as messages sent and Max as free messages left.
 */
namespace SolvaVo.App.FreeSMS {
	class AccountStatistics {
		public AccountStatisticsType ServerType;
		public string UserName;
		public int Used;
		public int Max;
	}
}
