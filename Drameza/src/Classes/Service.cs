/*
 * Wraps one Windows service, found by the name given to the constructor, behind install, start,
 * stop, restart and status calls. The constructor installs the service through an
 * AssemblyInstaller when its Status cannot be read, then keeps a ServiceController in sc. Start,
 * Stop, Restart and GetStatus each test sc for null, the sign that construction failed, then close
 * it and build a new controller before reading Status. Errors go to DramezaException.Handle and
 * become false or a status text instead of exceptions; UninstallService alone rethrows.
 * IsInstalled and IsRunning open short-lived controllers of their own, disposed by using.
 */
using System;
using Drameza.Helpers;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;

namespace Drameza.Classes
{
    class Service
    {

        /// <summary>
        /// Null only after the constructor failed; otherwise each public method replaces it with a
        /// new controller on every call, so its state never outlives one call.
        /// </summary>
        ServiceController sc;
        /// <summary>
        /// The service name for every controller this class opens, including the short-lived ones
        /// in IsInstalled and IsRunning.
        /// </summary>
        string name;

        /// <summary>
        /// Installs and starts the service when absent. Reading Status forces a query, so an
        /// unreachable service throws here. sc is then null, so Start, Stop and Restart return
        /// false and GetStatus reports "Not responding".
        /// </summary>
        public Service(string name)
        {
            this.name = name;
            try {
                // A service installed here is started at once; one that already exists is only
                // attached to, whatever state it is in.
                if (!IsInstalled()) {
                    this.InstallService();
                    this.sc = new ServiceController();
                    this.sc.ServiceName = name;
                    // Start returns false unless the new service reports Stopped, and that result
                    // is not checked here.
                    this.Start();
                } else {
                    this.sc = new ServiceController();
                    this.sc.ServiceName = name;
                }
                (this.sc.Status).ToString();
            } catch(Exception e) {
                DramezaException.Handle(e);
                this.sc = null;
            }
        }

        private bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController(this.name))
            {
                try
                {
                    // Status throws InvalidOperationException when no service has this name; any
                    // failure counts as not installed.
                    ServiceControllerStatus status = controller.Status;
                }
                catch (Exception e)
                {
                    // This also logs the ordinary case of a service that does not exist yet, so
                    // every first run writes an entry.
                    DramezaException.Handle(e);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The controller opens before IsInstalled runs, which opens a second one for the same
        /// name; an uninstalled service gives false without its Status being read.
        /// </summary>
        private bool IsRunning()
        {
            try
            {
                using (ServiceController controller = new ServiceController(this.name))
                {
                    if (!this.IsInstalled())
                    {
                        return false;
                    }
                    return (controller.Status == ServiceControllerStatus.Running);
                }
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return false;
            }
        }

        private AssemblyInstaller GetInstaller()
        {
            try
            {
                // The second argument is the command line, so no installer options are passed to
                // the assembly named in the literal.
                AssemblyInstaller installer = new AssemblyInstaller("GalraTra.exe", null);
                // UseNewContext gives each install or uninstall its own InstallContext.
                installer.UseNewContext = true;
                return installer;
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return null;
            }
        }

        private void InstallService()
        {
            // Repeats the constructor's check, so calling this on an installed service does
            // nothing.
            if (this.IsInstalled())
            {
                return;
            }

            try
            {
                using (AssemblyInstaller installer = this.GetInstaller())
                {
                    // Install records into this dictionary and Commit or Rollback read it back, so
                    // all three must receive this same instance.
                    IDictionary state = new Hashtable();
                    try
                    {
                        // Commit runs only after Install succeeds. On failure, Rollback reverts
                        // using the same state, and errors are logged, not rethrown. Installing
                        // needs administrator rights.
                        installer.Install(state);
                        installer.Commit(state);
                    }
                    catch (Exception exc)
                    {
                        DramezaException.Handle(exc);
                        try
                        {
                            installer.Rollback(state);
                        }
                        catch (Exception e)
                        {
                            DramezaException.Handle(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
            }
        }

        private void UninstallService()
        {
            if (!this.IsInstalled())
            {
                return;
            }
            try
            {
                using (AssemblyInstaller installer = this.GetInstaller())
                {
                    // A fresh dictionary is passed, so nothing saved by InstallService is reused
                    // when uninstalling.
                    IDictionary state = new Hashtable();
                    try
                    {
                        // Unlike installing, failures here propagate to the caller.
                        installer.Uninstall(state);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        public bool Start()
        {
            if (this.sc == null)
            {
                return false;
            }
            // A fresh controller is built each time because ServiceController caches Status after
            // its first read; the old one is closed.
            this.sc.Close();
            this.sc = new ServiceController();
            this.sc.ServiceName = this.name;
            try
            {
                // Only a Stopped service is started; pending states return false.
                if (this.sc != null && this.sc.Status == ServiceControllerStatus.Stopped)
                {
                    this.sc.Start();
                    // A service that is not Running within 30 seconds gives false.
                    this.sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return true;
                } else {
                    return false;
                }
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return false;
            }
        }

        public bool Stop()
        {
            if (this.sc == null)
            {
                return false;
            }
            this.sc.Close();
            this.sc = new ServiceController();
            this.sc.ServiceName = this.name;
            try
            {
                // Mirrors Start: only a Running service is stopped, and one not Stopped within 30
                // seconds ends in the catch and false.
                if (this.sc != null && this.sc.Status == ServiceControllerStatus.Running)
                {
                    this.sc.Stop();
                    this.sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return false;
            }
        }

        public bool Restart()
        {
            if (this.sc == null)
            {
                return false;
            }
            // Stop and Start below each close and rebuild sc again, so this controller is replaced
            // before it is used.
            this.sc.Close();
            this.sc = new ServiceController();
            this.sc.ServiceName = this.name;
            try
            {
                // Reports true even when Stop or Start did nothing, since both swallow their own
                // errors.
                this.Stop();
                this.Start();
                return true;
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return false;
            }
        } 

        /// <summary>
        /// Returns the ServiceControllerStatus name, such as "Running" or "StopPending", read from
        /// a new controller so it shows the live state rather than a cached one.
        /// </summary>
        public string GetStatus()
        {
            if (this.sc == null)
            {
                return "Not responding";
            }
            this.sc.Close();
            this.sc = new ServiceController();
            this.sc.ServiceName = this.name;

            if (this.sc == null)
            {
                return "";
            }

            try
            {
                return this.sc.Status.ToString();
            }
            catch (Exception e)
            {
                DramezaException.Handle(e);
                return "Not responding";
            }
        }

    }
}
