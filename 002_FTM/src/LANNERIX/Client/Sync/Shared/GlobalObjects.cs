/*
 * Three int-backed enums name SQL access mode, recurrence frequency and connection kind; frequency
 * starts at zero, others at one.
 */
namespace LANNERIX.Client.Sync.Shared
{
    public enum SqlAccess : int
    {
        Read = 1,
        Write = 2
    }

    public enum RecurrenceFrequency : int
    {
        Single = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3
    }

    public enum ConnectionType : int
    {
        SqlServer = 1,
        Odbc = 2,
        OleDb = 3
    }
}
