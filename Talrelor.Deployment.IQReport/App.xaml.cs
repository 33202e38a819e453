/*
 * Holds app-wide static state: startup command-line arguments and one shared AppData instance.
 */
using System.Windows;

namespace Talrelor.Deployment.IQReport {
	public partial class App : Application {
		public static string[] AppArgs;
		public static AppData appData = new AppData();
		private void App_Startup(object sender, StartupEventArgs e) {
			// With no arguments, AppArgs stays null rather than empty.
			if (e.Args.Length > 0) {
				AppArgs = e.Args;
			}
		}
	}
}
