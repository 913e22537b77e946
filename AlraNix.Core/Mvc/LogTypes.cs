namespace AlraNix.Mvc
{
    /// <summary>TypeId of the report log events; the next free numbers after EventLogType.</summary>
    public enum LogTypes { Reports = 25 }

    public enum LogMessageType { UserAction = 26 }
}
