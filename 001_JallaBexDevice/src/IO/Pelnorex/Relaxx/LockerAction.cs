namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// A locker action that the locker server reports as failed.
    /// </summary>
    public enum LockerAction
    {
        Open,
        Close,
        Enable,
        Disable,
        QuitAlarm,
        Delete,
        SolveConflict,
        GetLatestActions,
        SetMaintenanceState,
        RevertMaintenanceState,
        CancelAlarmAndEnableLocker,
        SetReservedState,
        RevertReservedState
    }
}
