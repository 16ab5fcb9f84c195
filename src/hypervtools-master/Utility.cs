/*
 * Wraps WMI calls against a Hyper-V host: it fetches a service object by class name, finds a VM
 * (Msvm_ComputerSystem) by its display name or by its Name value, and waits on the job that a
 * method call hands back. Each lookup method returns the first object its query yields, or null
 * when there is none, so callers must check for null. JobCompleted needs out-parameters whose
 * "Job" property holds a job path. It polls that job once a second and returns true only when the
 * job ends in state 7.
 */
using System;
using System.Management;


namespace HypervTools
{
    class Utility
    {
        #region public operations

        /////////////////////////////////////////////
        // get the service object (one per class)
        /////////////////////////////////////////////
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName) {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + serviceName));

            foreach (ManagementObject service in searcher.Get()) {
                return service;
            }

            return null;
        }

        /////////////////////////////////////////////
        // find the VM by element name
        /////////////////////////////////////////////
        public static ManagementObject GetTargetComputer(string vmElementName, ManagementScope scope) {
            string query = String.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", vmElementName);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));

            // When several VMs share the display name, the one the query yields first is returned.
            foreach (ManagementObject vm in searcher.Get()) {
                return vm;
            }

            return null;
        }

        /////////////////////////////////////////////
        // find the VM by ID (Name holds its GUID)
        /////////////////////////////////////////////
        public static ManagementObject GetTargetComputerByID(string vmID, ManagementScope scope) {
            string query = String.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name = '{0}'", vmID);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));

            foreach (ManagementObject vm in searcher.Get()) {
                return vm;
            }

            return null;
        }

        /////////////////////////////////////////////
        // wait for the job and check its result
        /////////////////////////////////////////////
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope) {
            string jobPath = (string)outParams["Job"];
            ManagementObject job = new ManagementObject(scope, new ManagementPath(jobPath), null);
            // Get must run before JobState is read, because an object built from a path holds no
            // properties until it is fetched.
            job.Get();

            // 3 = Starting, 4 = Running
            while ((UInt16)job["JobState"] == 3 || (UInt16)job["JobState"] == 4) {
                System.Threading.Thread.Sleep(1000);
                // Re-fetching refreshes the local copy so the loop sees the job's new state;
                // without it JobState would never change and the loop would not end.
                job.Get();
            }

            // 7 = Completed
            bool jobCompleted = (UInt16)job["JobState"] == 7;
            // Every end state other than 7 counts as a failure here, for example 10 (Exception),
            // and the job's error code and text are printed.
            if (!jobCompleted) {
                Console.WriteLine("Job failed with error {0}: {1}", job["ErrorCode"], job["ErrorDescription"]);
            }

            job.Dispose();
            return jobCompleted;
        }

        #endregion
    }
}
