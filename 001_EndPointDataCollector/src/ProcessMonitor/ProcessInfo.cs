using System.Diagnostics;
using System.Management;
using System.IO;


namespace ProcessMonitor
{
    /// <summary>
    /// Holds a process together with its WMI record, user name and path. Nothing here fills in or
    /// checks these values, so each one stays null until a caller sets it.
    /// </summary>
    class ProcessInfo
    {
        #region Fields
        private Process process;
        /// <summary>
        /// Set apart from process, and nothing here ties the two to the same process ID.
        /// </summary>
        private ManagementObject processManagementObject;
        private string userName;
        private string _path;
        #endregion Fields

        #region Properties
        public string UserName { get { return userName; } set { userName = value; } }
        public string Path { get { return _path; } set { _path = value; } }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns whatever SetProcess last stored, or null before any call.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public Process GetProcess()
        {    return process;   } 

        [System.Runtime.CompilerServices.SpecialName]
        public void SetProcess(Process value)
        {    process = value;  } 

        /// <summary>
        /// Returns the object passed to SetManagementObject, or null if it was never set.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public ManagementObject GetManagementObject()
        {    return processManagementObject;   } 

        [System.Runtime.CompilerServices.SpecialName]
        public void SetManagementObject(ManagementObject value)
        {    processManagementObject = value;  } 
        #endregion Methods
    }
}
