/*
 * Reads the board addresses and comma-separated keyword lists from app settings into
 * Keystone.Settings, then shows a tray icon labelled with the watched thread's title. A timer
 * polls Keystone.Update at the configured interval. A tick refreshes the label and pops a balloon
 * only when Update returns true. The balloon is titled with the commentator's name and gives the
 * newest commentator body with the counts of question and other posts. Its icon follows the newest
 * poster: Info for the commentator, Warning for a querist, none otherwise.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace EvdeLix
{
	/// <summary>
	/// Sits in the notification area and pops a balloon with the commentator's newest post each
	/// time the watched thread grows.
	/// </summary>
	class EyePopper
	{
		NotifyIcon notifyIcon;
		Timer timerCheck;
		Keystone keystone;

		public EyePopper() {
			Keystone.Settings settings = new Keystone.Settings();
			settings.uriSubback = ConfigurationManager.AppSettings["uriSubback"];
			settings.uriThreadBase = ConfigurationManager.AppSettings["uriThreadBase"];
			settings.keysThread = ReadKeys("keysThread");
			settings.keysMaster = ReadKeys("keysMaster");
			settings.keysQuerist = ReadKeys("keysQuerist");
			keystone = new Keystone(settings);

			ContextMenu menu = new ContextMenu();
			menu.MenuItems.Add("終了", OnExit);
			notifyIcon = new NotifyIcon();
			notifyIcon.Icon = SystemIcons.Application;
			notifyIcon.ContextMenu = menu;
			SetIconText();
			notifyIcon.Visible = true;

			timerCheck = new Timer();
			// The same interval, in milliseconds, is reused as the balloon timeout in OnTick;
			// int.Parse throws if the setting is absent or not a number.
			timerCheck.Interval = int.Parse(ConfigurationManager.AppSettings["interval"]);
			timerCheck.Tick += OnTick;
			timerCheck.Start();
		}

		/// <summary>
		/// An absent key yields null, so Split throws; "a,b" gives two keywords, and an empty value
		/// gives one empty keyword.
		/// </summary>
		List<string> ReadKeys(string strKey)
		{
			// キーワードはカンマ区切り
			return new List<string>(ConfigurationManager.AppSettings[strKey].Split(','));
		}

		void SetIconText()
		{
			// NotifyIcon refuses a text longer than 63 characters.
			string strTitle = keystone.GetTitle();
			notifyIcon.Text = ((strTitle != null && strTitle.Length > 63) ? strTitle.Substring(0, 63) : strTitle);
		}

		void OnTick(object sender, EventArgs e)
		{
			if (!keystone.Update()) {
				return;
			}
			SetIconText();

			ToolTipIcon icon = ToolTipIcon.None;
			switch (keystone.CheckLatestPoster()) {
			case Keystone.PosterType.PTYPE_MASTER:
				icon = ToolTipIcon.Info;
				break;
			case Keystone.PosterType.PTYPE_QUERIST:
				icon = ToolTipIcon.Warning;
				break;
			}
			// 解説者の最新レスの後に、質問とその他のレスの数を1行で添える
			string strText = string.Format("{0}\n質問 {1} / その他 {2}", keystone.GetCurrentMasterBody(),
				keystone.GetCurrentQuerist().Count, keystone.GetCurrentAudience().Count);
			notifyIcon.ShowBalloonTip(timerCheck.Interval, keystone.GetCurrentMasterName(), strText, icon);
		}

		void OnExit(object sender, EventArgs e)
		{
			notifyIcon.Visible = false;
			Application.Exit();
		}
	}
}
