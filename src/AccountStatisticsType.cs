/*
 * Kinds of account status a provider can report; Text is the only one.
 */
namespace SolvaVo.App.FreeSMS {
	enum AccountStatisticsType {
		Text
	}
}
