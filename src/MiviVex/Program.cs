/*
 * Entry point that starts global exception handling, then runs the updater window, configured with
 * this program's name and two logo images, until it closes. Any exception that escapes setup or
 * the message loop is passed to the fatal handler.
 */
using FenvaRex;
using GarsaRel;
using GALVITEC;
using GALVITEC.Forms;
using OEM_Zalbezo.Properties;
using System;
using System.Security.Permissions;
using System.Windows.Forms;
using Updater;

namespace MiviVex {
	public static class Program {
		[STAThread]
		[SecurityPermission( SecurityAction.Demand, Flags=SecurityPermissionFlag.ControlAppDomain )]
		public static void Main() {
			try {
				ExceptionManager.InitGlobal();

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault( false );
				Application.Run( new UpdaterMainWindow( new UpdaterConfig( "MiviVex", "MiviVex", Resources.zalbezo_shield_logo_512, Resources.Zalbezo_shield ) ) );

			} catch ( Exception e ) {
				ExceptionManager.FatalExceptionHandler( e );
			}
		}
	} // end class Program
} // end namespace MiviVex
