using System.IO;
using System.Net;
using System.Text;

namespace SolvaVo.Library.Web {
	/// <summary>
	/// Makes one request after another, sharing cookies and sending each page as the next one's Referer.
	/// </summary>
	public class SWebAgent {
		Encoding TheEncoding;
		CookieContainer TheCookies = new CookieContainer();
		string LastUrl;
		public HttpWebRequest Req;
		public StringPost ThePostHandler;
		public WebProxy TheProxy;

		public SWebAgent(Encoding encoding) {
			TheEncoding = encoding;
		}

		public void ClearCookies() {
			TheCookies = new CookieContainer();
		}

		public void GoToNext(string url) {
			Req = (HttpWebRequest)WebRequest.Create(url);
			Req.Referer = LastUrl;
			Req.CookieContainer = TheCookies;
			if (TheProxy != null)
				Req.Proxy = TheProxy;
			ThePostHandler = null;
			LastUrl = url;
		}

		/// <summary>
		/// POSTs ThePostHandler's body when it is set, else GETs; returns the page in the agent's encoding.
		/// </summary>
		public string SendRequestAndReadAllHtml() {
			if (ThePostHandler != null) {
				byte[] body = TheEncoding.GetBytes(ThePostHandler.ToString());
				Req.Method = "POST";
				Req.ContentType = "application/x-www-form-urlencoded";
				using (Stream stream = Req.GetRequestStream())
					stream.Write(body, 0, body.Length);
			}
			using (WebResponse response = Req.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), TheEncoding))
				return reader.ReadToEnd();
		}
	}
}
