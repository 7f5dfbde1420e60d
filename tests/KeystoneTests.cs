/*
 * Each test writes a thread file 100.dat and a decoy 200.dat into a fresh temporary folder, serves
 * them through BoardServer.Board on a free loopback port, and hands Keystone settings that point
 * there. Appending lines to 100.dat between Update calls adds posts, since the server rereads
 * files per request. The asserts fix Keystone's behaviour: Update returns true after the thread
 * grows once a commentator post exists. The querist and audience lists hold only posts after the
 * newest commentator post, and failed lookups give a null title and false.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EvdeLix.Tests
{
	/// <summary>
	/// Runs Keystone against the board stand-in, with Settings filled as EyePopper fills them.
	/// </summary>
	public class KeystoneTests
	{
		string strFolder;

		/// <summary>
		/// Serves one thread titled "解説 実況スレ" beside a decoy thread, and returns the settings
		/// that find it.
		/// </summary>
		Keystone.Settings StartBoard(string strQuerist, params string[] listPost)
		{
			strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(strFolder);
			// The decoy's title holds 実況 but not 解説, so it fits only one of the two thread
			// keywords; KeywordsFittingNoThreadFindNothing shows a title must hold every keyword.
			File.WriteAllText(Path.Combine(strFolder, "200.dat"), Post("名無しさん", "", "x") + "実況 雑談スレ\n");
			// Post ends with an empty title field, so appending to the first line sets the thread
			// title.
			listPost[0] += "解説 実況スレ";
			File.WriteAllLines(Path.Combine(strFolder, "100.dat"), listPost);

			// Port 0 lets the system pick a free port, which is released at once so HttpListener
			// can bind it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string strPrefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			BoardServer.Board.Start(strPrefix, strFolder);

			Keystone.Settings settings = new Keystone.Settings();
			settings.uriSubback = strPrefix + "board/subback.html";
			settings.uriThreadBase = strPrefix + "test/read.cgi/board/";
			settings.keysThread = new List<string>("実況,解説".Split(','));
			settings.keysMaster = new List<string>("◆Kai".Split(','));
			settings.keysQuerist = new List<string>(strQuerist.Split(','));
			return settings;
		}

		static string Post(string strName, string strMail, string strBody)
		{
			return strName + "<>" + strMail + "<>2026/12/13 ID:abc<>" + strBody + "<>";
		}

		void Append(string strName, string strMail, string strBody)
		{
			File.AppendAllText(Path.Combine(strFolder, "100.dat"), Post(strName, strMail, strBody) + "\n");
		}

		static int[] Numbers(LinkedList<Keystone.Res> list)
		{
			return list.Select(res => res.nRes).ToArray();
		}

		[Fact]
		public void WatchesThreadAndSortsPosts()
		{
			Keystone keystone = new Keystone(StartBoard("質問",
				Post("解説 ◆Kai", "", "hello"),
				Post("質問者", "", "q1"),
				Post("解説 ◆Kai", "", "line1 <br> <b>&gt;&gt;2</b> ok"),
				Post("質問者", "", "q2"),
				Post("名無しさん", "sage", "reply")));
			Assert.Equal("解説 実況スレ", keystone.GetTitle());

			Assert.True(keystone.Update());
			Assert.Equal("[3] 解説 ◆Kai", keystone.GetCurrentMasterName());
			// The expected body shows markup turned to text: "line1 <br> <b>&gt;&gt;2</b> ok"
			// becomes "line1 \n>>2 ok".
			Assert.Equal("line1 \n>>2 ok", keystone.GetCurrentMasterBody());
			// Querist post 2 comes before commentator post 3, so only post 4 remains.
			Assert.Equal(new[] { 4 }, Numbers(keystone.GetCurrentQuerist()));
			Assert.Equal(new[] { 5 }, Numbers(keystone.GetCurrentAudience()));
			Assert.Equal(Keystone.PosterType.PTYPE_AUDIENCE, keystone.CheckLatestPoster());
			Assert.False(keystone.Update());

			Append("質問者", "", "q3");
			Assert.True(keystone.Update());
			Assert.Equal(new[] { 4, 6 }, Numbers(keystone.GetCurrentQuerist()));

			Append("解説 ◆Kai", "", "answer");
			Assert.True(keystone.Update());
			Assert.Equal("[7] 解説 ◆Kai", keystone.GetCurrentMasterName());
			Assert.Empty(keystone.GetCurrentQuerist());
			Assert.Empty(keystone.GetCurrentAudience());
			Assert.Equal(Keystone.PosterType.PTYPE_MASTER, keystone.CheckLatestPoster());
			// The expected string is two backslashes followed by >>7.
			Assert.Equal("\\\\>>7", keystone.MakeHyperLink(">>7"));
		}

		[Fact]
		public void ReadsNamesAndBodiesWhole()
		{
			Keystone keystone = new Keystone(StartBoard("質問",
				Post("解説 ◆Kai", "age", "I am a member"),
				Post("名無しさん", "sage", "<a href=\"../test/read.cgi/board/100/1\" target=\"_blank\">&gt;&gt;1</a>")));
			Assert.True(keystone.Update());
			Assert.Equal("[1] 解説 ◆Kai", keystone.GetCurrentMasterName());
			Assert.Equal("I am a member", keystone.GetCurrentMasterBody());
			// The anchor around the reply reference is reduced to its text.
			Assert.Equal(">>1", keystone.GetCurrentAudience().First.Value.strBody);
		}

		[Fact]
		public void SortsQuestionsByAnyKeywordAndTellsNewestPoster()
		{
			Keystone keystone = new Keystone(StartBoard("質問,初心者",
				Post("解説 ◆Kai", "", "a"),
				Post("解説 ◆Kai", "", "b"),
				Post("解説 ◆Kai", "", "c"),
				Post("解説 ◆Kai", "", "d"),
				Post("質問者", "", "q1"),
				Post("名無しさん", "sage", "r1"),
				Post("名無しさん", "sage", "r2"),
				Post("初心者", "", "q2")));
			Assert.True(keystone.Update());
			Assert.Equal(new[] { 5, 8 }, Numbers(keystone.GetCurrentQuerist()));
			Assert.Equal(new[] { 6, 7 }, Numbers(keystone.GetCurrentAudience()));
			// Post 8 matches the second querist keyword, so the newest poster counts as a querist.
			Assert.Equal(Keystone.PosterType.PTYPE_QUERIST, keystone.CheckLatestPoster());
		}

		[Fact]
		public void KeywordsFittingNoThreadFindNothing()
		{
			Keystone.Settings settings = StartBoard("質問", Post("解説 ◆Kai", "", "hello"));
			// This adds to the same list the settings hold, so a fitting title would also need 将棋.
			settings.keysThread.Add("将棋");
			Keystone keystone = new Keystone(settings);
			Assert.Null(keystone.GetTitle());
			Assert.False(keystone.Update());
		}

		[Fact]
		public void FailedFetchOrNoCommentatorPopsNothing()
		{
			Keystone.Settings settings = StartBoard("質問", Post("名無しさん", "", "start"));
			Keystone keystone = new Keystone(settings);
			Append("名無しさん", "sage", "wait");
			// The thread grew but holds no commentator post yet, so Update is false.
			Assert.False(keystone.Update());
			Append("解説 ◆Kai", "", "hello");
			Assert.True(keystone.Update());
			Assert.Equal("[3] 解説 ◆Kai", keystone.GetCurrentMasterName());

			// A base that names no thread gets 404 for the thread page.
			settings.uriThreadBase += "0";
			Append("名無しさん", "sage", "r1");
			// The existing keystone sees the changed base, and the failed fetch makes Update false
			// even though a post was added.
			Assert.False(keystone.Update());

			// Nothing listens here any more once the probe has stopped.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			settings.uriSubback = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/board/subback.html";
			probe.Stop();
			Keystone keystoneDown = new Keystone(settings);
			Assert.Null(keystoneDown.GetTitle());
			Assert.False(keystoneDown.Update());
		}
	}
}
