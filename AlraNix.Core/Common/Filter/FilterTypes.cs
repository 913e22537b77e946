namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Option values of NumericFilterCondition (index in its _types plus one).
    /// </summary>
    public enum NumericFilterTypes
    {
        Equal = 1,
        Greater = 2,
        Lower = 3,
        IsIn = 4,
        Between = 5,
        Defined = 6,
        Undefined = 7
    }

    /// <summary>
    /// Option values of GuidFilterCondition (index in its _types plus one).
    /// </summary>
    public enum GuidFilterTypes
    {
        Equal = 1,
        Defined = 2,
        Undefined = 3
    }
}
