/*
 * Type for sent-message history entries; it declares no members.
 */
namespace SolvaVo.App.FreeSMS {
	class SentHistory {
	}
}
