namespace GeoDraftSheets.Cad
{
    /// <summary>
    /// Members number from 0 in declared order; StateUnavailable is another name for StorageFailure.
    /// </summary>
    internal enum DemoTrialStatus { Active, Expired, ClockRollback, InvalidState, StorageFailure, Busy, StateUnavailable = StorageFailure }
}
