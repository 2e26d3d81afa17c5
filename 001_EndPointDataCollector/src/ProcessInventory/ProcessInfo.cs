/*
 * Holds one process with its management object, user name and file path as four independent
 * values. Nothing here checks or links them, so a caller must set each one to keep them describing
 * the same process.
 */
namespace ProcessInventory {
    class ProcessInfo {
        private System.Diagnostics.Process process;
        private System.Management.ManagementObject managementObject;
        private string userName;
        private string filePath;
        /// <summary>
        /// Returns null until SetProcess has stored a reference.
        /// </summary>
        public System.Diagnostics.Process GetProcess() {
            return process;
        }
        
        /// <summary>
        /// Only replaces the stored reference; the earlier process is not disposed here.
        /// </summary>
        public void SetProcess(System.Diagnostics.Process value) {
            process = value;
        }
        
        public System.Management.ManagementObject GetManagementObject() {
            return managementObject;
        }
        
        public void SetManagementObject(System.Management.ManagementObject value) {
            managementObject = value;
        }
        
        /// <summary>
        /// Stays null until assigned; nothing here derives it from the process or management
        /// object.
        /// </summary>
        public string UserName {
            get {
                return userName;
            }
            set {
                userName = value;
            }
        }
        
        public string FilePath {
            get {
                return filePath;
            }
            set {
                filePath = value;
            }
        }
    }
    
}
