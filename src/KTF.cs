/*
 * Implements the SMS provider for one web service by driving an EUC-KR web session through its
 * pages and scraping the HTML and text that come back. Login must run first: it posts credentials
 * to two logon hosts, forwards the hidden form from the first reply and keeps the ID, password and
 * display name. GetStatus and Send reuse that one web agent and its cookies, and call Login again
 * with the stored credentials when a page shows the logon form. GetAddressBook reads the group
 * list, then downloads each group's contacts as comma-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Net;

using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS {
	class KTF : ISMSProvider {
		/// <summary>
		/// One agent holds the cookie session for every call, so Login, GetStatus, Send and
		/// GetAddressBook all share its state.
		/// </summary>
		SWebAgent TheWebAgent;
		Encoding TheKoreanEncoding;
		/// <summary>
		/// ID and Password are set only after Login gets through every step, and are replayed
		/// whenever the session has expired.
		/// </summary>
		string ID;
		string Password;

		/// <summary>
		/// Read from the "Name" input of the first logon reply; it is sent back URL-encoded as the
		/// sender name and reported by GetStatus.
		/// </summary>
		string UserName;

		/// <summary>
		/// Placeholders: {0} is the URL-encoded message, {1} its EUC-KR byte count, {2} the
		/// sender's number without dashes, {3} and {4} the recipient's first three digits and the
		/// rest, {5} the encoded user name, and {6} the login ID.
		/// </summary>
		static string RequestFormatString = "munjacoupsoc=&ismunjacouponsoc=false&hdAdAgreeResult=&hdAdCopyResult=&hdCbyte=&inCertNum=&mesg={0}&cbyte1={1}&text=%2F90Byte&emoticon1=&OnorOff=1&mesg=&cbyte2=0&text=%2F90Byte&emoticon2=&rcvNo={2}&sendName={5}&a1={3}&b1={4}&a6=999&b6=&a2=999&b2=&a7=999&b7=&a3=999&b3=&a8=999&b8=&a4=999&b4=&a9=999&b9=&a5=999&b5=&a10=999&b10=&sendType=D&togg_flag=1&select=%3A%3A%3A+KTF+Family+Site+%3A%3A%3A&mesg0={0}&mesg1=&userId={6}&count=0&flg=y&count3=0&ctnNo=&aa1={3}&aa2=999&aa3=999&aa4=999&aa5=999&aa6=999&aa7=999&aa8=999&aa9=999&aa10=999&bb1={4}&bb2=&bb3=&bb4=&bb5=&bb6=&bb7=&bb8=&bb9=&bb10=&aa1popup=999&aa2popup=999&aa3popup=999&aa4popup=999&aa5popup=999&aa6popup=999&aa7popup=999&aa8popup=999&aa9popup=999&aa10popup=999&bb1popup=&bb2popup=&bb3popup=&bb4popup=&bb5popup=&bb6popup=&bb7popup=&bb8popup=&bb9popup=&bb10popup=&ktfgubun1=O&ktfgubun2=&ktfgubun3=&ktfgubun4=&ktfgubun5=&ktfgubun6=&ktfgubun7=&ktfgubun8=&ktfgubun9=&ktfgubun10=&reserve=&clickCount=01&rcvno={2}&isKtfCheck=Y&sendenablecount=1&agreeflag=N&reserveflag=&sms_de_message=200806212130200806221000%2C200806262130200806270500%2C200806282130200806291000";

		public KTF() {
			TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
			TheWebAgent = new SWebAgent(TheKoreanEncoding);
		}

		#region ISMSProvider 멤버

		public void ShowAboutDialog() {
		}

		public void ShowSettingsDialog() {
		}

		public WebProxy TheProxy {
			set { TheWebAgent.TheProxy = value; }
			get { return TheWebAgent.TheProxy; }
		}

		public bool SupportsHistory {
			get { return false; }
		}

		public int BytesPerPage {
			// Pages are sized in EUC-KR bytes, where a Hangul syllable takes two bytes and ASCII
			// takes one.
			get { return 90; }
		}

		public bool SupportsAddressBook {
			get { return true; }
		}

		public string Name {
			get { return "KTF"; }
		}

		public Contact[] GetAddressBook() {
			// The field-selection page lists each contact group as an option element whose value
			// is the group code and whose text is the group name.
			TheWebAgent.GoToNext("https://pimsaddr.show.co.kr/showpims20/address/data_out_selfield.asp");
			string RequestResult = TheWebAgent.SendRequestAndReadAllHtml();

			int posBegin = 0;
			int posEnd = 0;
			List<GroupInfo> Groups = new List<GroupInfo>();
			GroupInfo groupinfo;
			while (true) {
				// Each pass resumes at the end of the previous match, so every option is read once
				// in page order.
				posBegin = RequestResult.IndexOf(@"<option value=""", posEnd);
				if (posBegin < 0)
					break;

				posBegin += @"<option value=""".Length;

				posEnd = RequestResult.IndexOf(@"""", posBegin);

				groupinfo = new GroupInfo();

				groupinfo.Code = RequestResult.Substring(posBegin, posEnd - posBegin);
				posBegin = RequestResult.IndexOf(">", posEnd) + 1;
				posEnd = RequestResult.IndexOf("<", posBegin);

				groupinfo.Name = RequestResult.Substring(posBegin, posEnd - posBegin);

				Groups.Add(groupinfo);
			}

			List<Contact> Contacts = new List<Contact>();
			foreach (GroupInfo group in Groups) {
				TheWebAgent.GoToNext("https://pimsaddr.show.co.kr/showpims20/address/data_out_type.asp");
				StringPost post = new StringPost();
				// The category value picks the group, and the selfield list chooses which columns
				// the download includes.
				post.AddRawItems("pAction=DownLoad&twophone=&dualcheck=1&ftype=2&category=" + group.Code + "&selfield=1%2C0%2C0%2C0%2C0%2C0%2C0%2C0%2C0%2C0%2C1%2C");
				TheWebAgent.ThePostHandler = post;

				RequestResult = TheWebAgent.SendRequestAndReadAllHtml();

				posBegin = 0;
				posEnd = 0;
				// Skips the first line, which is treated as a header, before reading the records.
				posBegin = RequestResult.IndexOf("\r\n") + "\r\n".Length;
				while (true) {
					// Only lines that end in CRLF are read, so a final line with no line break is
					// not turned into a contact.
					posEnd = RequestResult.IndexOf("\r\n", posBegin);
					if (posEnd < 0)
						break;

					string Item = RequestResult.Substring(posBegin, posEnd - posBegin);

					string[] Entries = Item.Split(',');

					// The first three comma-separated fields become the contact, tagged with the
					// name of the group it came from.
					Contact ThisContact = new Contact(group.Name, Entries[0], Entries[1], Entries[2]);

					Contacts.Add(ThisContact);

					posBegin = posEnd + "\r\n".Length;
				}
			}

			return Contacts.ToArray();
		}

		public SentHistory[] GetHistories() {
			// Returns null; callers should check SupportsHistory, which is false.
			return null;
		}

		public void Login(string id, string password) {
			// This is a process-wide ServicePointManager setting, so it also affects requests made
			// outside this class.
			ServicePointManager.Expect100Continue = false;

			// try to pre-log then log
			TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");

			TheWebAgent.GoToNext("https://ktflogon.show.co.kr/Logon/Logon.asp");
			StringPost poster = new StringPost(TheKoreanEncoding);

			poster.AddItem("ID", id);
			poster.AddItem("password", password);
			poster.AddRawItems("&SERVERIP=203.229.169.27&URL=http%253A%252F%252Fwww.ktfmembers.com%252Fmain.action&search_word=%B1%C3%B1%DD%C7%CF%BD%C5+%C1%A4%BA%B8%B8%A6+%C7%D1%B9%F8%BF%A1+%C3%A3%C0%B8%BC%BC%BF%E4.");
			TheWebAgent.ThePostHandler = poster;
			// This reply is kept for later because it holds the hidden form that step three posts
			// back.
			string first_html = TheWebAgent.SendRequestAndReadAllHtml();

			TheWebAgent.GoToNext("https://ktflogon.magicn.com/Logon/logon.asp");

			poster.Clear();
			poster.AddItem("ID", id);
			poster.AddItem("PASSWORD", password);
			poster.AddRawItems("&URL=http%3A%2F%2Fwww.ktfmembers.com%2Fmain.action%3FnextUrl%3D%2Fpop_errow.jsp&PWDFlag=&PWDURL=");
			TheWebAgent.ThePostHandler = poster;
			string html = TheWebAgent.SendRequestAndReadAllHtml();

			// A failed logon is recognised by an ErrDesc= value in the second reply, read up to
			// the next double quote.
			int validpos = html.IndexOf("ErrDesc=");
			int validposend = 0;
			if (validpos > -1) {
				validpos += "ErrDesc=".Length;
				validposend = html.IndexOf("\"", validpos);

				string errormessage = html.Substring(validpos, validposend - validpos);

				if (errormessage == "User_ID_Not_Found")
					throw new LoginException("ID가 틀립니다.");

				if (errormessage == "Incorrect_Password")
					throw new LoginException("비밀번호가 틀립니다.");

				throw new LoginException(errormessage);
			}

			HtmlFormParser parser = new HtmlFormParser();
			parser.Parse(ref first_html);

			poster.Clear();

			UserName = parser[0].InputElements["Name"];

			// Every input of the first form goes back unchanged, so the server gets the tokens it
			// issued in step one.
			poster.AddItemRange(parser[0].InputElements);

			TheWebAgent.GoToNext("http://ktflogon.ktfmembers.com/Logon/Logon2.asp");
			TheWebAgent.ThePostHandler = poster;

			html = TheWebAgent.SendRequestAndReadAllHtml();

			TheWebAgent.GoToNext("http://www.ktfmembers.com/main.action");
			html = TheWebAgent.SendRequestAndReadAllHtml();

			ID = id;
			Password = password;
		}

		public AccountStatistics GetStatus() {
			TheWebAgent.GoToNext("http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
			string mainpage = TheWebAgent.SendRequestAndReadAllHtml();

			// Seeing the logon form's action means the session has expired, so Login runs again
			// and the info page is fetched once more.
			if (mainpage.Contains("action=\"https://ktflogon.show.co.kr/Logon/Logon.asp\"")) {
				Login(ID, Password);
				TheWebAgent.GoToNext("http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
				mainpage = TheWebAgent.SendRequestAndReadAllHtml();
			}

			int pos1 = mainpage.IndexOf("freeCount=");
			int pos2 = 0;
			if (pos1 == -1) {
				throw new UnexpectedServerResponseException("http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
			}

			pos1 += "freeCount=".Length;
			pos2 = mainpage.IndexOf("&", pos1);

			// For example, "freeCount=40&...totalSendCnt=10&" gives 40 for Max and 10 for Used.
			string left = mainpage.Substring(pos1, pos2 - pos1);

			// The search starts after the first value, so totalSendCnt is only found when it comes
			// after freeCount.
			pos1 = mainpage.IndexOf("totalSendCnt=", pos2);

			if (pos1 == -1) {
				throw new UnexpectedServerResponseException("http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
			}

			pos1 += "totalSendCnt=".Length;
			pos2 = mainpage.IndexOf("&", pos1);

			string used = mainpage.Substring(pos1, pos2 - pos1);

			AccountStatistics result = new AccountStatistics();

			result.ServerType = AccountStatisticsType.Text;
			result.UserName = UserName;

			try {
				result.Used = Int32.Parse(used);
				result.Max = Int32.Parse(left);
			} catch (Exception ex) {
				throw new UnexpectedServerResponseException(ex.Message, "http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
			}

			return result;
		}

		public void Send(SMS package) {
			// Cookies are dropped first, so the info page normally shows the logon form and Login
			// runs again before sending.
			TheWebAgent.ClearCookies();

			TheWebAgent.GoToNext("http://www.ktfmembers.com/SmsMessageInfo.action?enc=true");
			string mainpage = TheWebAgent.SendRequestAndReadAllHtml();

			if (mainpage.Contains("action=\"https://ktflogon.show.co.kr/Logon/Logon.asp\"")) {
				Login(ID, Password);
			}

			string sourceno = package.MyNumber.Replace("-", "");
			// Only the first recipient is used. For example, "010-1234-5678" becomes
			// "01012345678", which splits into "010" and "12345678".
			string destinationno = package.Recipients[0].Replace("-", "");

			string destinationnohead = destinationno.Substring(0, 3);
			string destinationnotail = destinationno.Substring(3);

			// Each page goes out in its own request; if one fails the loop throws, and pages
			// already sent stay sent.
			foreach (string message in package.Pages) {
				TheWebAgent.GoToNext("http://www.ktfmembers.com/BanSmsSend.action?freeReCount=10&chargCount=0");

				TheWebAgent.Req.Referer = "http://www.ktfmembers.com/SmsMessageInfo.action?enc=true";

				StringPost poster = new StringPost();
				string requeststring = string.Format(RequestFormatString,
					HttpUtility.UrlEncode(message, TheKoreanEncoding), TheKoreanEncoding.GetByteCount(message),
					sourceno, destinationnohead, destinationnotail, HttpUtility.UrlEncode(UserName, TheKoreanEncoding), ID);

				poster.AddRawItems(requeststring);

				TheWebAgent.ThePostHandler = poster;
				string result = TheWebAgent.SendRequestAndReadAllHtml();

				// Success is judged only by the reply mentioning the success popup action.
				if (!result.Contains("SmsMessagePop_Success.action"))
					throw new ApplicationException("기대한 발송 성공 응답을 서버에서 보내지 않았습니다.");
			}
		}

		#endregion

		/// <summary>
		/// Code is posted as the download category, and Name is attached to every contact in that
		/// group.
		/// </summary>
		private class GroupInfo {
			public string Name;
			public string Code;
		}
	}
}
