using System;

namespace UserLoginActivity
{
    /// <summary>The console session state a login activity run saves for the next run.</summary>
    public class ComputerState
    {
        public string Username { get; set; }
        public ComputerStateType State { get; set; }
        public DateTime StateChangeTime { get; set; }
        public DateTime LogTime { get; set; }
        public SystemActivityDates SystemActivityDates { get; set; }
    }

    /// <summary>Saved by number; sent by name with '_' as ' '.</summary>
    public enum ComputerStateType
    {
        Unknown,
        User_Login,
        User_Logoff,
        User_Active,
        Machine_Locked,
        Screen_Saver_Active,
        System_Start,
        System_Shutdown,
        Predicted_Shutdown
    }

    /// <summary>The latest time of each activity read from the Security and System logs.</summary>
    public class SystemActivityDates
    {
        public DateTime LastStartTime { get; set; }
        public DateTime LastUserInitiatedLogoutTime { get; set; }
        public DateTime LastComputerLockedTime { get; set; }
        public DateTime LastComputerUnlockedTime { get; set; }
        public DateTime LastScreenSaverInvokedTime { get; set; }
        public DateTime LastScreenSaverDismissedTime { get; set; }
        public DateTime LastShutdownTime { get; set; }
        public DateTime LastUnexpectedShutdownTime { get; set; }
        public DateTime LastShutdownByUserOrProcessTime { get; set; }
    }
}
