/*
 * Supplies the WPF app's settings to LiquidApp through overridden properties: error-reporting and
 * update endpoints, bundle identity, project, onboarding style, and the XAML loader.
 */
using System.Windows;
using Liquid;
using UI.Interfaces;
using UI.Logic;

namespace LunaDisplay {
	public partial class App : LiquidApp {

		/// <summary>
		/// Public constant so Program can build its Sentry client before any App exists.
		/// </summary>
		public const string _SentryDSN  = "https://00000000000000000000000000000000@sentry.example/0";

		protected override string SentryDSN {
			get;
		} = _SentryDSN;

		protected override string AppCenterSecret {
			get;
		} = "<app-center-secret>";

		// Actually the bundle id is "com.garderix.LunaDisplay"
		public override BundleID BundleID {
			get;
		} = new BundleID() { Qualifier = "com", Organization = "garderix", Application = "LunaDisplay" };

		// This url is only used as a fallback
		protected override string FallbackUpdatesURL {
			get;
		} = "https://updates.example/builds/rust/updates/luna.appinstaller";

		public override ProjectIdentity ProjectId {
			get;
		} = ProjectIdentity.Luna;

		/// <summary>
		/// Has no initializer, so it stays false.
		/// </summary>
		public override bool AllowsStargateUI { 
			get; 
		}

		public override bool UseLunaStyleBoarding {
			get;
		} = true;

		protected override void InitUI() {
			// Loads this partial class's XAML-defined content.
			InitializeComponent();
		}
	}
}
