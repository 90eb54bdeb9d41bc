/*
 * Wraps ServiceManager as a Windows service: each start builds a new manager, which reads the
 * configuration and launches the child, and stop tears it down.
 */
using System.ServiceProcess;
using TelneRio.Utils;

namespace TelneRio
{
    public class TelneRio : ServiceBase
    {
        private ServiceManager serviceManager;
        private System.ComponentModel.IContainer components = null;

        public TelneRio()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Configuration errors from the ServiceManager constructor occur outside
            // StartService's catch, so they leave OnStart as exceptions.
            serviceManager = new ServiceManager();            
            serviceManager.StartService();
        }

        protected override void OnStop()
        {
            serviceManager.StopService();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            //
            // TelneRio
            //
            this.ServiceName = "TelneRio";
        }
    }
}
