/*
 * Entry point that acts on its command-line arguments. It can apply an update, wait for a previous
 * process after a restart, uninstall, install and relaunch from the installed path, or open the
 * main window. A per-user mutex allows only one running instance. The phase variable records the
 * current step, so any startup exception is shown together with where it happened.
 */
using System.Diagnostics;
using System.Security.Principal;
namespace IPAM.Desktop;
static class Program
{
    [STAThread]static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();string phase="Initialising application";
        try
        {
            // Update mode runs before the mutex is taken, because the exiting instance may still
            // hold it.
            if(args.Length==3&&args[0]=="--apply-update"){DesktopInstaller.ApplyUpdate(int.Parse(args[1]),args[2]);return;}
            if(args.Length==2&&args[0]=="--restart"){try{using var old=Process.GetProcessById(int.Parse(args[1]));if(!SpinWait.SpinUntil(()=>old.HasExited,60000))throw new InvalidOperationException("The previous application did not close.");}catch(ArgumentException){}}
            phase="Opening the current-user application lock";
            // One lock per user, keyed by user name in the session-local namespace.
            using var mutex=new Mutex(false,@"Local\IPAM.Desktop."+Environment.UserName);
            if(!mutex.WaitOne(0)){MessageBox.Show("IPAM Desktop is already running. Open its notification-area icon or exit it before installing another copy.","Zaltazo Mellevia");return;}
            var locked=true;try{
            if(args.Length==1&&args[0]=="--uninstall"){DesktopInstaller.Uninstall();return;}
            if(!string.Equals(Application.ExecutablePath,DesktopInstaller.Target,StringComparison.OrdinalIgnoreCase))
            {
                // The mutex is released before Target starts so the new process can acquire it.
                // Setting locked to false stops the finally block from releasing it a second time.
                phase="Installing application";DesktopInstaller.Install();mutex.ReleaseMutex();locked=false;phase="Launching "+DesktopInstaller.Target;Process.Start(new ProcessStartInfo(DesktopInstaller.Target){UseShellExecute=false});return;
            }
            phase="Preparing the application window";DesktopCertificate.EnsureTrusted(false);Application.Run(new MainWindow());
            }finally{if(locked)mutex.ReleaseMutex();}
        }
        catch(Exception ex)
        {
            MessageBox.Show("IPAM Desktop could not start.\n\nStep: "+phase+"\n"+ex.GetType().Name+": "+ex.Message,"Zaltazo Mellevia");
        }
    }
}
