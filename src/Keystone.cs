/*
 * Follows one discussion thread on a message board by polling its subject list page, finding the
 * thread link whose text contains every thread keyword, and re-downloading the thread only when
 * its reply count changes. Each download is decoded as Shift_JIS, and only replies numbered above
 * the last one already stored are parsed into Res objects. From the stored replies, the newest one
 * whose name holds a master keyword becomes the current master. The replies after it are split
 * into querist and audience lists by name keywords. Update must return true before the getters and
 * CheckLatestPoster are used, since they read the master and both lists without null checks.
 */
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace EvdeLix
{
	class Keystone
	{
		bool bOnline;
		string uriThread;
		string textSource;
		string strTitle;
		Status stat;

		int nThread;
		int nTotalRes;
		int nOldTotalRes;

        HttpWebRequest webReqSubback;
		HttpWebRequest webReqCurrent;
		HttpWebResponse webResCurrent;
		Res resCurrentMaster;
		Settings settings;
		
		/// <summary>
		/// All parsed replies, newest first, because ListupRes adds each one with AddFirst.
		/// </summary>
		LinkedList<Res> listRes;
		LinkedList<Res> listResQuerist;
		LinkedList<Res> listResAudience;
		/// <summary>
		/// Highest-numbered reply stored so far; ListupRes skips any reply at or below it.
		/// </summary>
		Res resLast;
		Regex rexLinkFilter;
		Regex rexResFilter;
		Regex rexTitleFilter;
		Regex rexTagFilter;
		Regex rexHeaderFilter;
		Regex rexTrailerFilter;

		public Keystone(Settings param) {
			uriThread = null;
			textSource = null;
			strTitle = null;
			stat = Status.STAT_OK;

			nThread = 0;
			nTotalRes = 0;
			nOldTotalRes = 0;

			webReqCurrent = null;
			webResCurrent = null;
			resCurrentMaster = null;

			settings = param;

			listRes = new LinkedList<Res>();
			listResQuerist = null;
			listResAudience = null;
			resLast = null;
			rexLinkFilter = new Regex("<a\\s+[^>]*href\\s*=\\s*(?:\"(?<1>[^\"]*)\"|(?<1>[^\\s>]+))[^>]*>(?<2>[^<]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Group 1 is the reply number. The conditional takes the font branch (colour in 2,
			// name in 3) or the mailto branch (address in 4, name in 5). Groups 6, 7 and 8 are the
			// time, the ID and the body.
			rexResFilter = new Regex("<dt>(\\d+)\\s*：(?(<font)<font color=(.*)><b>(.*)</b></font>|.*mailto:(.*)\"><b>(.*)</b></a>)：(.*) ID:(.*)<dd> (.*)<br><br>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Parses anchor text such as "123: Some title (456)" into thread number 123, title
			// "Some title" and reply count 456.
			rexTitleFilter = new Regex("(\\d+)\\s*: (.*) \\((\\d+)\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			rexTagFilter = new Regex("<.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			rexHeaderFilter = new Regex("^[<br>| ]*", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			rexTrailerFilter = new Regex("(<br>| )*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			// Finding the thread here sets uriThread and the first nTotalRes. nOldTotalRes stays
			// 0, so the first Update with a nonzero count goes on to fetch the thread.
			PickupThread();
		}

		public string GetTitle() {
			return strTitle;
		}
		public string GetCurrentMasterName() {
			return string.Format("[{0}] {1}", resCurrentMaster.nRes, resCurrentMaster.strName);
		}
		public string GetCurrentMasterBody() {
			return resCurrentMaster.strBody;
		}
		public Res GetCurrentMaster() {
			return resCurrentMaster;
		}
		public LinkedList<Res> GetCurrentQuerist() {
			return listResQuerist;
		}
		public LinkedList<Res> GetCurrentAudience() {
			return listResAudience;
		}
		public PosterType CheckLatestPoster() {
			int master = resCurrentMaster.nRes;
			int querist = 0;
			int audience = 0;
			// Both lists hold posts in ascending order, so Last is the newest post after the
			// master.
			querist = ((listResQuerist.Count > 0) ? listResQuerist.Last.Value.nRes : 0);
			audience = ((listResAudience.Count > 0) ? listResAudience.Last.Value.nRes : 0);
			// Example: master 10, newest querist 12, newest audience 11 gives QUERIST. An empty
			// list counts as 0, so with no replies after the master it returns MASTER.
			if (master > querist && master > audience) {
				return PosterType.PTYPE_MASTER;
			}
			if (querist > audience) {
				return PosterType.PTYPE_QUERIST;
			}
			return PosterType.PTYPE_AUDIENCE;
		}

		public bool Update() {
			PickupThread();
			// An unchanged reply count on the subject list means no new replies, so the thread
			// page is not downloaded.
			if (nOldTotalRes == nTotalRes) {
				return false;
			}
			nOldTotalRes = nTotalRes;

			// The link found on the subject list is appended to the base URI with "l50" removed.
			webReqCurrent = Request(settings.uriThreadBase + uriThread.Replace("l50", ""));
			if (webReqCurrent == null) {
				return false;
			}
			Get(webReqCurrent);
			if (stat != Status.STAT_OK) {
				return false;
			}

			ListupRes();
			CheckCurrentMaster();
			// 解説者のレスがまだなければ知らせるものもない
			if (resCurrentMaster == null) {
				return false;
			}
			MakeQueristList();
			MakeAudienceList();

			return true;
		}

		HttpWebRequest Request(string uri)
		{
			HttpWebRequest result = null;

			// オンラインかどうか
			bOnline = NetworkInterface.GetIsNetworkAvailable();

			if (bOnline) {
				result = (HttpWebRequest)WebRequest.Create(uri);
			}
			return result;
		}

		/// <summary>
		/// Sets stat to STAT_OK only when textSource holds the page just fetched.
		/// </summary>
		void Get(HttpWebRequest req)
		{
			// Starts as an error, so any status other than OK or NotModified leaves STAT_ERROR.
			stat = Status.STAT_ERROR;
			try {
				webResCurrent = (HttpWebResponse)req.GetResponse();
			} catch (WebException e) {
				// 304 and HTTP errors come as exceptions carrying the response; a network error has none.
				webResCurrent = (HttpWebResponse)e.Response;
				if (webResCurrent == null) {
					return;
				}
			}
			Encoding cEnc = Encoding.GetEncoding("Shift_JIS");

			switch (webResCurrent.StatusCode) {
			case HttpStatusCode.OK:
                    {
					Stream stm = webResCurrent.GetResponseStream();
						StreamReader sr = new StreamReader(stm, cEnc);
                        textSource = sr.ReadToEnd();
                        sr.Close();
                        stm.Close();
					stat = Status.STAT_OK;
					break;
                    }
			case HttpStatusCode.NotModified:
					stat = Status.STAT_NOTMODIFIED;
					break;
			}
			webResCurrent.Close();
		}

		void PickupThread()
		{
			webReqSubback = Request(settings.uriSubback);
			if (webReqSubback == null) {
				return;
			}

			Get(webReqSubback);
			if (stat != Status.STAT_OK) {
				return;
			}

			// Only the first matching link is taken. If its text does not fit the title pattern,
			// the loop stops with uriThread already updated but the title and counts unchanged.
			Match match = rexLinkFilter.Match(textSource);
			while (match.Success) {
				// subbackから現在はやってる該当のスレッドを見つける
				if (CheckKeys(match.Value, settings.keysThread)) {
					uriThread = match.Groups[1].Value;

					Match matchTitle = rexTitleFilter.Match(match.Groups[2].Value);
					if (!matchTitle.Success) {
						break;
					}
					nThread = int.Parse(matchTitle.Groups[1].Value);
					strTitle = matchTitle.Groups[2].Value;
					nTotalRes = int.Parse(matchTitle.Groups[3].Value);
					return;
				}
				match = match.NextMatch();
			}
		}

		void ListupRes()
		{
			Match match = rexResFilter.Match(textSource);
			while (match.Success) {
				Res newRes = new Res();
				newRes.nRes = int.Parse(match.Groups[1].Value);
				// 取得済みのレスならスルー
				if (resLast != null && newRes.nRes <= resLast.nRes) {
					match = match.NextMatch();
					continue;
				}

				newRes.strMailto = match.Groups[4].Value;
				newRes.bSage = (newRes.strMailto.Contains("sage") ? true : false);
				// Group 5 succeeds only on the mailto branch. Otherwise the name comes from the
				// font branch's group 3.
				int nNameIndex = (match.Groups[5].Success ? 5 : 3);
				newRes.strName = match.Groups[nNameIndex].Value.Replace(" </b>", " ").Replace(" <b>", "");
				// The trip is the name from the first "◆" to the end, and the name itself keeps
				// it.
				if (newRes.strName.Contains("◆"))
					newRes.strTrip = newRes.strName.Substring(newRes.strName.IndexOf("◆"));
				newRes.strTime = match.Groups[6].Value;
				newRes.strId = match.Groups[7].Value;
				newRes.strBody = CleanUpResBody(match.Groups[8].Value.Trim());

				listRes.AddFirst(newRes);
				resLast = newRes;
				match = match.NextMatch();
			}
		}

		void CheckCurrentMaster()
		{
			// listRes is newest first, so the first match is the latest master reply.
			LinkedList<Res>.Enumerator itr = listRes.GetEnumerator();
			while (itr.MoveNext()) {
				Res res = itr.Current;
				// 解説者キーワード入りのレス
				if (CheckKeys2(res.strName, settings.keysMaster)) {
					resCurrentMaster = res;
					break;
				}
			}
		}

		void MakeQueristList()
		{
			listResQuerist = new LinkedList<Res>();

			LinkedList<Res>.Enumerator itr = listRes.GetEnumerator();
			while (itr.MoveNext()) {
				Res res = itr.Current;
				// Only replies after the current master are considered.
				if (res.nRes <= resCurrentMaster.nRes)
					continue;
				// 質問者キーワード入りのレス
				if (CheckKeys2(res.strName, settings.keysQuerist)) {
					// The walk runs newest first and each reply is added at the front, so the list
					// ends up in ascending order as CheckLatestPoster expects.
					listResQuerist.AddFirst(res);
				}
			}
		}

		void MakeAudienceList()
		{
			listResAudience = new LinkedList<Res>();

			LinkedList<Res>.Enumerator itr = listRes.GetEnumerator();
			while (itr.MoveNext()) {
				Res res = itr.Current;
				if (res.nRes <= resCurrentMaster.nRes)
					continue;
				// 名前欄のキーワードでMaster/Querist に見つからないレス
				if (! CheckKeys2(res.strName, settings.keysMaster)
					&& ! CheckKeys2(res.strName, settings.keysQuerist)) {
					listResAudience.AddFirst(res);
				}
			}
		}

		string CleanUpResBody(string strBody)
		{
			// The order matters. The trailing "<br>" or space is removed first, then "<br> "
			// becomes a newline and "&gt;" becomes ">", and only then are the remaining tags
			// stripped.
			return rexTagFilter.Replace(
						rexTrailerFilter.Replace(strBody, "")  // 後ろの改行・半角スペースを削除した後で、
							.Replace("<br> ", "\n")             // <br>半角スペースを 改行に変換して、
							.Replace("&gt;", ">")              // &gt; もどき を 半角記号に変換する.
						, "");                                 // 他のタグをストリップする.
		}

		public string MakeHyperLink(string strBody)
		{
			// Puts two backslashes before each ">>".
			return strBody.Replace(">>", "\\\\>>");
		}

		/// <summary>
		/// keysの全要素が含まれていたら
		/// </summary>
		bool CheckKeys(string textEval, List<string> keys)
		{
			// An empty key list returns true, so every link would match.
			bool bMatch = true;
			foreach (string key in keys) {
				if (!textEval.Contains(key)) {
					bMatch = false;
					break;
				}
			}
			return bMatch;
		}
		/// <summary>
		/// keysのいずれかの要素が含まれていたら
		/// </summary>
		bool CheckKeys2(string textEval, List<string> keys)
		{
			// An empty key list returns false, so no name matches.
			bool bMatch = false;
			foreach (string key in keys) {
				if (textEval.Contains(key)) {
					bMatch = true;
					break;
				}
			}
			return bMatch;
		}

		public class Settings {
		    public string uriSubback;
		    public string uriThreadBase;
		    public List<string> keysThread;
		    public List<string> keysMaster;
		    public List<string> keysQuerist;
		}

		public class Res {
			public int nRes;
			public bool bSage;
			public string strMailto;
			public string strName;
			public string strTrip;
			public string strTime;
			public string strId;
			public string strBody;
		}

		public enum PosterType {
			PTYPE_UNKNOWN,
			PTYPE_MASTER,
			PTYPE_QUERIST,
			PTYPE_AUDIENCE,
		}

		public enum Status {
			STAT_UNKNOWN,
			STAT_OK,
			STAT_ERROR,
			STAT_OFFLINE,
			STAT_NOTMODIFIED,
		};
	}
}
