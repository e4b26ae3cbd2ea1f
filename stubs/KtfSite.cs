// A stand-in for the carrier's website, which is gone: an HTTP proxy (with CONNECT tunnels that it
// ends itself under a self-signed certificate) that answers the pages KTF.cs asks for from accounts.txt.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace SolvaVo.Stubs {
	public class KtfSite {
		const string LogonPage = "<form action=\"https://ktflogon.show.co.kr/Logon/Logon.asp\" method=post></form>";
		Encoding Korean;
		TcpListener Listener;
		Dictionary<string, Account> Sessions = new Dictionary<string, Account>();
		public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
		public X509Certificate2 Certificate;
		public int Port;

		static void Main(string[] args) {
			KtfSite site = new KtfSite(args.Length > 0 ? int.Parse(args[0]) : 8080);
			string file = Path.Combine(Path.GetTempPath(), "ktfsite.pem");
			File.WriteAllText(file, site.Certificate.ExportCertificatePem());
			Console.WriteLine("Serving on 127.0.0.1:" + site.Port + "; certificate: " + file);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Loads accounts.txt and serves on 127.0.0.1:port (0 for a free port) until the process ends.
		/// </summary>
		public KtfSite(int port) {
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Korean = Encoding.GetEncoding("EUC-KR");
			Account account = null;
			foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "accounts.txt"))) {
				string[] fields = line.Split('\t');
				if (fields[0] == "account") {
					account = new Account();
					account.Password = fields[2];
					account.UserName = fields[3];
					account.Sent = int.Parse(fields[4]);
					account.Left = int.Parse(fields[5]);
					Accounts[fields[1]] = account;
				} else if (fields[0] == "group") {
					account.Groups.Add(fields);
				} else if (fields[0] == "contact") {
					account.Contacts.Add(fields);
				}
			}
			CertificateRequest request = new CertificateRequest("CN=ktflogon.show.co.kr", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
			SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
			names.AddDnsName("ktflogon.show.co.kr");
			names.AddDnsName("ktflogon.magicn.com");
			names.AddDnsName("pimsaddr.show.co.kr");
			request.CertificateExtensions.Add(names.Build());
			Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			Listener = new TcpListener(IPAddress.Loopback, port);
			Listener.Start();
			Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Ends every session and ticket, as the site's session expiry does.
		/// </summary>
		public void EndSessions() {
			lock (Accounts)
				Sessions.Clear();
		}

		void Accept() {
			while (true)
				ThreadPool.QueueUserWorkItem(Serve, Listener.AcceptTcpClient());
		}

		void Serve(object state) {
			try {
				using (TcpClient client = (TcpClient)state) {
					Stream stream = client.GetStream();
					string[] request = ReadLine(stream).Split(' ');
					Dictionary<string, string> headers = ReadHeaders(stream);
					string url = request[1];
					if (request[0] == "CONNECT") {
						Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n", new byte[0]);
						SslStream tls = new SslStream(stream);
						tls.AuthenticateAsServer(Certificate);
						stream = tls;
						request = ReadLine(stream).Split(' ');
						headers = ReadHeaders(stream);
						url = "https://" + url + request[1];
					}
					string length;
					byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
					stream.ReadExactly(body);
					string cookies;
					headers.TryGetValue("Cookie", out cookies);
					string cookie = null;
					string page;
					lock (Accounts)
						page = Answer(new Uri(url), HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body), Korean), Regex.Match(cookies ?? "", "SID=([^;]*)").Groups[1].Value, ref cookie);
					byte[] content = Korean.GetBytes(page);
					Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=euc-kr\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n" + (cookie == null ? "" : "Set-Cookie: SID=" + cookie + "\r\n") + "\r\n", content);
				}
			} catch (Exception ex) {
				Console.Error.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Computes the page at url from the accounts; a cookie to set goes into cookie.
		/// </summary>
		string Answer(Uri url, NameValueCollection form, string session, ref string cookie) {
			Account account;
			switch (url.Host + url.AbsolutePath) {
			case "ktflogon.show.co.kr/Logon/Logon.asp":
				if (!Accounts.TryGetValue(form["ID"] ?? "", out account) || account.Password != form["password"])
					return "<p>로그인 실패</p>";
				cookie = NewSession("SHOW", account) + "; domain=.show.co.kr; path=/";
				return string.Format("<form action=\"http://ktflogon.ktfmembers.com/Logon/Logon2.asp\" method=post><input type=hidden name=\"Name\" value=\"{0}\"><input value='{1}' type='hidden' name='Ticket'></form>", WebUtility.HtmlEncode(account.UserName), NewSession("Ticket", account));
			case "ktflogon.magicn.com/Logon/logon.asp":
				if (!Accounts.TryGetValue(form["ID"] ?? "", out account))
					return "<a href=\"error.asp?ErrDesc=User_ID_Not_Found\">";
				return account.Password == form["PASSWORD"] ? "<p>OK</p>" : "<a href=\"error.asp?ErrDesc=Incorrect_Password\">";
			case "ktflogon.ktfmembers.com/Logon/Logon2.asp":
				account = Find(form["Ticket"], "Ticket");
				if (account == null)
					return LogonPage;
				Sessions.Remove(form["Ticket"]);
				cookie = NewSession("KTF", account) + "; domain=.ktfmembers.com; path=/";
				return "<p>OK</p>";
			case "www.ktfmembers.com/main.action":
				return "<p>KTF members</p>";
			case "www.ktfmembers.com/SmsMessageInfo.action":
				account = Find(session, "KTF");
				return account == null ? LogonPage : "freeCount=" + account.Left + "&totalSendCnt=" + account.Sent + "&";
			case "www.ktfmembers.com/BanSmsSend.action":
				account = Find(session, "KTF");
				string text = (form.GetValues("mesg") ?? new string[] { "" })[0];
				int bytes = Korean.GetByteCount(text);
				if (account == null || form["cbyte1"] != bytes.ToString() || bytes > 90 || account.Left < 1)
					return "<p>발송 실패</p>";
				account.Sent++;
				account.Left--;
				Console.WriteLine(form.GetValues("rcvNo")[0] + " -> " + form["a1"] + form["b1"] + ": " + text);
				return "<script>location.href='SmsMessagePop_Success.action'</script>";
			case "pimsaddr.show.co.kr/showpims20/address/data_out_selfield.asp":
				account = Find(session, "SHOW");
				if (account == null)
					return LogonPage;
				string options = "";
				foreach (string[] group in account.Groups)
					options += "<option value=\"" + group[1] + "\">" + group[2] + "</option>";
				return options;
			case "pimsaddr.show.co.kr/showpims20/address/data_out_type.asp":
				account = Find(session, "SHOW");
				if (account == null)
					return LogonPage;
				string lines = "이름,전화번호,메모\r\n";
				foreach (string[] contact in account.Contacts)
					if (contact[1] == form["category"])
						lines += contact[2] + "," + contact[3] + "," + contact[4] + "\r\n";
				return lines;
			}
			return "<p>Not found</p>";
		}

		string NewSession(string kind, Account account) {
			string token = kind + Guid.NewGuid().ToString("N");
			Sessions[token] = account;
			return token;
		}

		Account Find(string token, string kind) {
			Account account;
			if (token == null || !token.StartsWith(kind) || !Sessions.TryGetValue(token, out account))
				return null;
			return account;
		}

		static string ReadLine(Stream stream) {
			StringBuilder line = new StringBuilder();
			for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
				if (b != '\r')
					line.Append((char)b);
			return line.ToString();
		}

		static Dictionary<string, string> ReadHeaders(Stream stream) {
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
				headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
			return headers;
		}

		static void Write(Stream stream, string head, byte[] content) {
			stream.Write(Encoding.ASCII.GetBytes(head));
			stream.Write(content);
		}

		public class Account {
			public string Password;
			public string UserName;
			public int Sent;
			public int Left;
			public List<string[]> Groups = new List<string[]>();
			public List<string[]> Contacts = new List<string[]>();
		}
	}
}
