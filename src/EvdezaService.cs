/*
 * Hosts a service that ServiceBase.Run starts from Main, and can delete the stored Key setting on
 * request.
 */
using System.ServiceProcess;

using SQLiteManager;

namespace Service
{
    // The service "WelreRel - Password Sync Agent" that ProjectInstaller installs
    public class EvdezaService : ServiceBase
    {
        public EvdezaService()
        {
            ServiceName = "WelreRel - Password Sync Agent";
        }

        public void invalidateKey()
        {
            // Constructing it creates the Settings table if absent, so the deletion works even on
            // a fresh database file.
            SQLiteDataBase sql = new SQLiteDataBase();
            sql.RemoveKey();
        }

        static void Main()
        {
            ServiceBase.Run(new EvdezaService());
        }
    }
}
