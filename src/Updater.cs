using System;
using System.Configuration;
using System.Windows.Forms;

namespace GarvoNia
{
	/// <summary>
	/// The program's start and its config file.
	/// </summary>
	public class Updater
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new frmUpdater(new CommandLine.Arguments(args)));
		}

		/// <summary>
		/// The value of a key in the config file's appSettings, "" where the key is absent.
		/// </summary>
		public static string GetConfigValue(string key)
		{
			string sValue = ConfigurationManager.AppSettings[key];
			return (sValue != null ? sValue : "");
		}
	}
}
