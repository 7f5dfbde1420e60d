// Stand-in for the bulletin board server, which can't be had here. It serves the list page
// (subback.html) and the thread pages (read.cgi/board/KEY/) in Shift_JIS from a folder of KEY.dat
// files, read afresh on every request, so that a line appended to a thread's file is a new post.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace BoardServer
{
	public static class Board
	{
		static void Main(string[] args)
		{
			Start(args[0], args[1]);
			Console.WriteLine("Serving {0} at {1}", args[1], args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Starts serving strFolder at strPrefix on a background thread.
		/// </summary>
		public static void Start(string strPrefix, string strFolder)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(strPrefix);
			listener.Start();
			Thread thread = new Thread(() => {
				while (true) {
					Serve(listener.GetContext(), strFolder);
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		static void Serve(HttpListenerContext context, string strFolder)
		{
			string strPath = context.Request.Url.AbsolutePath;
			string strKey = strPath.TrimEnd('/');
			string strFile = Path.Combine(strFolder, strKey.Substring(strKey.LastIndexOf('/') + 1) + ".dat");
			StringBuilder sb = new StringBuilder();

			if (strPath.EndsWith("subback.html")) {
				// 新しいスレッドから順に
				FileInfo[] files = new DirectoryInfo(strFolder).GetFiles("*.dat").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
				for (int i = 0; i < files.Length; i++) {
					string[] listPost = File.ReadAllLines(files[i].FullName, Encoding.UTF8);
					sb.AppendFormat("<a href=\"{0}/l50\">{1}: {2} ({3})</a><br>\n",
						Path.GetFileNameWithoutExtension(files[i].Name), i + 1, SplitPost(listPost[0])[4], listPost.Length);
				}
			} else if (File.Exists(strFile)) {
				string[] listPost = File.ReadAllLines(strFile, Encoding.UTF8);
				for (int i = 0; i < listPost.Length; i++) {
					// name<>mail<>date ID:id<>body<>title
					string[] fields = SplitPost(listPost[i]);
					string strName = ((fields[1] == "")
						? "<font color=green><b>" + fields[0] + "</b></font>"
						: "<a href=\"mailto:" + fields[1] + "\"><b>" + fields[0] + "</b></a>");
					sb.AppendFormat("<dt>{0} ：{1}：{2}<dd> {3} <br><br>\n", i + 1, strName, fields[2], fields[3]);
				}
			} else {
				context.Response.StatusCode = 404;
			}

			byte[] data = Encoding.GetEncoding("Shift_JIS").GetBytes(sb.ToString());
			context.Response.ContentType = "text/html; charset=Shift_JIS";
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		static string[] SplitPost(string strLine)
		{
			return strLine.Split(new string[] { "<>" }, StringSplitOptions.None);
		}
	}
}
