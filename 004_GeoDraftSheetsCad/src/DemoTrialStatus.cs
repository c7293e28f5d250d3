namespace GeoDraftSheets.Cad
{
    /// <summary>
    /// No explicit values are given, so members number from 0 in declared order.
    /// </summary>
    internal enum DemoTrialStatus { Active, Expired, ClockRollback, InvalidState, StorageFailure, Busy }
}
