/*
 * Each test runs Program.Main with --proxy pointed at a KtfSite on a free loopback port. It then
 * checks the exit code and the captured output against the site's account data. xUnit makes a new
 * instance for each test, so each test gets its own site, loaded from accounts.txt, with its own
 * counters. The constructor sets a process-wide certificate callback that accepts only that site's
 * certificate, which the site presents for the HTTPS hosts it tunnels.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SolvaVo.App.FreeSMS;
using SolvaVo.Stubs;
using Xunit;

namespace SolvaVo.Tests {
	/// <summary>
	/// Runs the program's Main against the stand-in site; one class, so the console is never shared.
	/// </summary>
	public class JobTests {
		KtfSite TheSite = new KtfSite(0);
		string Output;

		public JobTests() {
			ServicePointManager.ServerCertificateValidationCallback = TrustTheSite;
		}

		bool TrustTheSite(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
			// Matches by certificate hash, so only the site's self-signed certificate passes.
			return certificate.GetCertHashString() == TheSite.Certificate.GetCertHashString();
		}

		int Run(params string[] args) {
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			// Errors share the same writer, so failure messages are also checked through Output.
			Console.SetError(writer);
			string[] all = new string[args.Length + 2];
			all[0] = "--proxy";
			all[1] = "http://127.0.0.1:" + TheSite.Port;
			args.CopyTo(all, 2);
			int code = Program.Main(all);
			Output = writer.ToString();
			return code;
		}

		[Fact]
		public void StatusShowsTheAccount() {
			KtfSite.Account account = TheSite.Accounts["hong"];
			Assert.Equal(0, Run("status", "hong", "pass1234"));
			Assert.Contains(string.Format("KTF: {0}, sent {1}, free messages left {2}", account.UserName, account.Sent, account.Left), Output);
		}

		[Fact]
		public void SendGoesPageByPage() {
			KtfSite.Account account = TheSite.Accounts["hong"];
			int sent = account.Sent;
			int left = account.Left;
			// 'A' plus fifty '한' is 101 bytes in EUC-KR, over the 90 bytes the site accepts per
			// message, so the test expects two pages and two sends.
			Assert.Equal(0, Run("send", "hong", "pass1234", "010-1111-2222", "011-222-3333", "A" + new string('한', 50)));
			Assert.Contains("2 page(s) sent", Output);
			Assert.Equal(sent + 2, account.Sent);
			Assert.Equal(left - 2, account.Left);
			Run("status", "hong", "pass1234");
			Assert.Contains(string.Format("sent {0}, free messages left {1}", sent + 2, left - 2), Output);
		}

		[Fact]
		public void AddressBookListsEveryGroup() {
			Assert.Equal(0, Run("addressbook", "hong", "pass1234"));
			foreach (string[] group in TheSite.Accounts["hong"].Groups)
				foreach (string[] contact in TheSite.Accounts["hong"].Contacts)
					if (contact[1] == group[1])
						Assert.Contains(group[2] + "\t" + contact[2] + "\t" + contact[3] + "\t" + contact[4], Output);
		}

		[Fact]
		public void LoginErrorsAreTold() {
			Assert.Equal(1, Run("status", "hong", "wrong"));
			Assert.Contains("비밀번호가 틀립니다.", Output);
			Assert.Equal(1, Run("status", "nobody", "pass1234"));
			Assert.Contains("ID가 틀립니다.", Output);
			// A missing password fails the argument check and gives 2 without contacting the site.
			Assert.Equal(2, Run("status", "hong"));
		}

		[Fact]
		public void SendWithNoFreeMessageFails() {
			// The site refuses a send when Left is below 1.
			TheSite.Accounts["hong"].Left = 0;
			Assert.Equal(1, Run("send", "hong", "pass1234", "010-1111-2222", "011-222-3333", "hi"));
			Assert.Contains("기대한 발송 성공 응답을 서버에서 보내지 않았습니다.", Output);
		}

		[Fact]
		public void StatusLogsInAgainAfterTheSessionEnds() {
			ISMSProvider provider = new KTF();
			provider.TheProxy = new WebProxy("http://127.0.0.1:" + TheSite.Port);
			provider.Login("hong", "pass1234");
			// With every session gone, the site answers SmsMessageInfo with its logon page, so Max
			// matches Left only if GetStatus logs in again.
			TheSite.EndSessions();
			Assert.Equal(TheSite.Accounts["hong"].Left, provider.GetStatus().Max);
		}
	}
}
