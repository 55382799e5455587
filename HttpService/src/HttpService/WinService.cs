/*
 * Runs the HTTP server as a Windows service by mapping service control events to server calls.
 * Main hands one instance to ServiceBase.Run, OnStart creates and starts the server, pause and
 * continue call Suspend and Resume, and stop and shutdown both call Stop.
 */
using System.ServiceProcess;
using System.ComponentModel;
using Utils;

namespace HttpService
{    
    public class WinService : ServiceBase
    {
        HTTPServer httpServer = null;
        
        private System.ComponentModel.IContainer components = null;

        public WinService()
        {
            InitializeComponent();
        }

        private static void Main()
        { 
            // Run blocks until the service stops, so Main returns only then.
            ServiceBase.Run(new WinService()); 
        }

        /// <summary>
        /// CanPauseAndContinue must be true for the control manager to deliver OnPause and
        /// OnContinue.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = global::Utils.Properties.Settings.Default.SERVICE_NAME;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnContinue()
        {
            httpServer.Resume();
        }

        protected override void OnPause()
        {
            httpServer.Suspend();
        }

        protected override void OnShutdown()
        {
            // On system shutdown the HTTP server is stopped the same way as on a normal stop.
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            // httpServer is null until OnStart runs, and OnPause, OnContinue and OnStop all rely
            // on it.
            httpServer = new Server();
            httpServer.Start();
        }

        protected override void OnStop()
        {
            httpServer.Stop();
        }
    }
}
