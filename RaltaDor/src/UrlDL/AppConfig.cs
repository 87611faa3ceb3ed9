namespace UrlDL {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using IURLDLPlugins;
	using LMAILogin = IURLDLPlugins.LMAILogin;
	using Common = IURLDLPlugins.Common;

	/// <summary>
	/// Manages app condifig
	/// </summary>
	class AppConfig {
		const string CONFIG_FILE = "wwebrowseconfig.json";

		private static AppConfig instance;

		public string UserAgent { get; private set; }

		public LMAIConfig RawConfig { get; private set; }

		public LMAILogin.AmzConfig AmzLoginConfig =>
			RawConfig.amzConfig.ToLoginConfig();
			
		internal static AppConfig GetInstance() {
			if (instance == null)
				instance = new AppConfig();
			return instance;
		}

		/// <summary>
		/// An unreadable local file makes this throw, so GetInstance throws too.
		/// </summary>
		private AppConfig() {
			var config = LoadLocalConfig();
			SetConfig(config);
		}

		public void Update(LMAIConfig conf) {
			SetConfig(conf);
			// The config applies at once. Only a version above the recorded one is saved, on a
			// clone, so clearing allowedTime leaves RawConfig unchanged.
			var v = Settings.GetInstance().Get<uint>(Settings.LOCAL_CONFIG_VERSION);
			// Save newer config
			if (conf.version > v)
				ThreadPool.QueueUserWorkItem(SaveNewConfig, conf.Clone());
		}

		void SetConfig(LMAIConfig conf) {
			UserAgent   = conf.userAgent;
			RawConfig = conf;
		}

		static void SaveNewConfig(object o) {
			var config = (LMAIConfig)o;
			// Clean up timestamp
			config.allowedTime = 0;
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(config);
			var path = Path.Combine(IURLDLPlugins.Settings.Get<string>(IURLDLPlugins.Settings.TEMP_CODE_DIR), CONFIG_FILE);
			try {
				File.WriteAllText(path, json);
				// The version is recorded only after the write succeeds, so a failed save keeps
				// the old number and a later Update saves again.
				Settings.GetInstance().Set<uint>(Settings.LOCAL_CONFIG_VERSION, config.version);
			} catch (Exception ex) {
				Trace.WriteLine($"Config: {Common.FormatException("saving new config", ex)}");
			}
		}

		/// <exception cref="System.IOException"></exception>
		internal static LMAIConfig LoadLocalConfig() {
			return Common.ParseJSonText<LMAIConfig>(
				File.ReadAllText(Path.Combine(IURLDLPlugins.Settings.Get<string>(IURLDLPlugins.Settings.TEMP_CODE_DIR), CONFIG_FILE)));
		}
	}
}
