/*
 * Runs the App under a standalone Sentry client, reporting and logging any exception escaping Run.
 */
using System;
using System.Windows;
using Sentry;

namespace LunaDisplay {
	public class Program {

		[STAThread]
		public static void Main() {

			SentryClient sentry = new SentryClient( new SentryOptions {
				Dsn = App._SentryDSN,
				Release = UI.Logic.StargateApp.GetVersion().ToString()
			} );

			try {
				new App().Run();
			} catch ( Exception e ) {
				sentry.CaptureException( e );
				// Blocks up to five seconds so the report is sent before exit.
				sentry.FlushAsync( TimeSpan.FromSeconds( 5 ) ).Wait();
				Liquid.Logger.ErrorMessage( $"Caught unhandled exception: {e}" );
			}
		}
	}
}
