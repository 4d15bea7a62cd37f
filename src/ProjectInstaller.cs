/*
 * Installs and uninstalls a Windows service through the .NET Installer framework. The constructor
 * first creates a private transactional MSMQ queue and sets its permissions, then configures the
 * service to run as LocalSystem, start automatically and depend on MSMQ, and hooks a handler that
 * starts it after install. Install stores the target directory through SQLiteDataBase. Uninstall
 * runs the base removal, calls EvdezaService.invalidateKey, removes the tray app's autostart,
 * schedules two DLLs for deletion at reboot, kills the tray processes and clears the database.
 * Progress and errors are appended to a log file in the Windows Temp folder.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.Principal;

using SQLiteManager;

namespace Service
{
    // Uninstall and Install Steps
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Runs the service under LocalSystem; added to Installers only if the whole constructor
        /// succeeds.
        /// </summary>
        private ServiceProcessInstaller process;
        /// <summary>
        /// Its ServiceName is also used by the AfterInstall handler to find and start the service.
        /// </summary>
        private ServiceInstaller service;

        public override void Uninstall(IDictionary mySavedState)
        {
            // With a null saved state only a log line is written; base.Uninstall and the cleanup
            // steps are all skipped.
            if (mySavedState == null)
            {
                Logger("An error occured during uninstallation! mySavedState was Null");
            }
            else
            {
                // Base removal runs first, so the key invalidation, registry cleanup and database
                // clearing happen after the service entries are removed.
                base.Uninstall(mySavedState);

                EvdezaService evdezaService = new EvdezaService();
                evdezaService.invalidateKey();

                handleRegistryKey();

                SQLiteDataBase sql = new SQLiteDataBase();
                sql.ClearDB();

                Logger("Uninstalled \"WelreRel Password Sync Service\" successfully");
            }
        }

        public void handleRegistryKey()
        {
            // Any exception ends the remaining steps and is discarded, so Uninstall still clears
            // the database and logs success.
            try
            {
                using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    registry.DeleteValue("WelreRelTrayApp", false);
                }

                using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", true))
                {
                    // A missing value yields null, which becomes an empty array so the append
                    // below still works.
                    string[] OldEntries = (String[])registry.GetValue("PendingFileRenameOperations") ?? new string[0];
                    // Each file takes a source/destination pair, hence four slots; for example, 2
                    // existing entries give a 6-element array with the new pairs at indexes 2 to
                    // 5.
                    String[] NewEntries = new string[OldEntries.Length + 4];
                    int i = 0;
                    foreach (string entry in OldEntries)
                    {
                        NewEntries[i++] = entry;
                    }
                    NewEntries[i++] = @"\??\C:\WINDOWS\System32\WelreRelADSPasswordManager.dll";
                    // An empty destination tells Windows to delete the preceding file at the next
                    // reboot rather than rename it.
                    NewEntries[i++] = "";
                    NewEntries[i++] = @"\??\C:\WINDOWS\System32\WelreRelADSFramework.dll";
                    NewEntries[i++] = "";
                    registry.SetValue("PendingFileRenameOperations", NewEntries);
                }

                // Matches every running process with that name, so all tray app instances are
                // terminated.
                Process[] TrayAppArray = Process.GetProcessesByName("PasswordManagerTrayApp");
                foreach (Process p in TrayAppArray)
                {
                    p.Kill();
                }
            }catch(Exception){}
        }
        
        private void Logger(string str)
        {
            string dir = Environment.SystemDirectory;
            // Trims the last path segment, for example C:\Windows\System32 becomes C:\Windows,
            // giving C:\Windows\Temp\Service_Installation_Log.txt.
            dir = dir.Substring(0, dir.LastIndexOf('\\'));
            string filePath = dir + @"\Temp\Service_Installation_Log.txt";
            // Opens in append mode, creating the file if needed, so entries accumulate across
            // installs.
            using (StreamWriter sw = new StreamWriter(filePath, true))
            {
                sw.WriteLine("[" + DateTime.Now.ToLocalTime() + "]:: From Service Installation " + str);
            }
        }

        /// <summary>
        /// Writes the same format to the same file as Logger.
        /// </summary>
        private void Logger_Error(string str)
        {
            string dir = Environment.SystemDirectory;
            dir = dir.Substring(0, dir.LastIndexOf('\\'));
            string filePath = dir + @"\Temp\Service_Installation_Log.txt";
            using (StreamWriter sw = new StreamWriter(filePath, true))
            {
                sw.WriteLine("[" + DateTime.Now.ToLocalTime() + "]:: From Service Installation " + str);
            }
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            // Parameters returns null when the installer did not pass targetdir, and that null is
            // then logged and stored.
            String targetDir = Context.Parameters["targetdir"];
            Logger("Password Sync Agent installed at " + targetDir);

            SQLiteDataBase sql = new SQLiteDataBase();
            sql.AddInstallDir(targetDir);
        }

        public ProjectInstaller()
        {
            try
            {
                process = new ServiceProcessInstaller();
                process.Account = ServiceAccount.LocalSystem;

                service = new ServiceInstaller();

                // Well-known SIDs are translated to account names because SetPermissions takes
                // names, which differ with the OS language.
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var everyoneNTAccount = (NTAccount)everyone.Translate(typeof(NTAccount));
                string EVERYONE = everyoneNTAccount.ToString();

                var anonymous = new SecurityIdentifier(WellKnownSidType.AnonymousSid, null);
                var anonymousNTAccount = (NTAccount)anonymous.Translate(typeof(NTAccount));
                string ANONYMOUS = anonymousNTAccount.ToString();

                var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var localSystemNTAccount = (NTAccount)localSystem.Translate(typeof(NTAccount));
                string LOCALSYSTEM = localSystemNTAccount.ToString();    // Account the service runs as

                // MSMQ failures are caught here, so the service is still configured and registered
                // even if the queue setup fails.
                try
                {
                    string hostName = Environment.MachineName;
                    string queueName = @"\private$\ManageEnginePwdSync";

                    bool isInstalled = false;
                    foreach (ServiceController serviceController in ServiceController.GetServices())
                    {
                        if (serviceController.ServiceName == "MSMQ")
                        {
                            isInstalled = true;
                            break;
                        }
                    }
                    if (isInstalled == false)
                    {
                        Logger_Error("MSMQ is not installed in this computer");
                    }
                    else
                    {
                        ServiceController msmqService = new ServiceController("MSMQ");    
                        // Throws a timeout if MSMQ is not running within 30 seconds; the inner
                        // catch then logs it.
                        msmqService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));    // Wait till service is running, at most 30 seconds
               
                        // An existing queue is reused unchanged; it is created only when missing.
                        if (!System.Messaging.MessageQueue.Exists(hostName + queueName))
                        {
                            System.Messaging.MessageQueue.Create(hostName + queueName, true);    // Queue Type is Transactional
                        }

                        System.Messaging.MessageQueue myQueue = new System.Messaging.MessageQueue(hostName + queueName);
                        // LocalSystem may read messages, while Everyone may send them.
                        myQueue.SetPermissions(LOCALSYSTEM, System.Messaging.MessageQueueAccessRights.ReceiveMessage);
                        myQueue.SetPermissions(EVERYONE, System.Messaging.MessageQueueAccessRights.WriteMessage);
                        // Revoke removes the write right from the anonymous account.
                        myQueue.SetPermissions(ANONYMOUS, System.Messaging.MessageQueueAccessRights.WriteMessage, System.Messaging.AccessControlEntryType.Revoke);
                        myQueue.Close();
                    }
                }
                catch (Exception exception)    {
                    Logger_Error("Exception occured while installing/setting up MSMQ : " + exception.Message);
                }
                
                
                service.ServiceName = "WelreRel - Password Sync Agent";  // This is the name of the service
                service.Description = "This service synchronizes Native Password resets with external Linked accounts";
                service.StartType = ServiceStartMode.Automatic;
                // The service control manager starts MSMQ before this service.
                service.ServicesDependedOn = new string[] { "MSMQ" };

                Installers.Add(process);
                Installers.Add(service);
                // Starting the service only after installation completes guarantees it is
                // registered.
                this.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);
            }
            catch (Exception exception)
            {
                // If anything above throws, the two installers are never added.
                Logger_Error("Exception occured at ProjectInstaller: " + exception.Message);
            }
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                using (ServiceController scc = new ServiceController(service.ServiceName))
                {
                    scc.Start();
                    Logger("Service started for the first time!");
                }
            }
            catch (Exception e1)
            {
                // Writes to a fixed path, the same file Logger uses when Windows lives in
                // C:\Windows.
                using (StreamWriter sw = new StreamWriter(@"C:\Windows\Temp\Service_Installation_Log.txt", true))
                {
                    sw.WriteLine("From serviceInstaller_AfterInstall: " + e1.Message);
                }
            }
        }
    }
}
