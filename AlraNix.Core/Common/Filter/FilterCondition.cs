/*
 * A data-contract record of column, operator and value; GetSQLCondition returns "Column
 * ExpressionType @0" and leaves Value out of the text.
 */
using System.Runtime.Serialization;

namespace AlraNix.Common.Filter
{
    [DataContract]
    public class FilterCondition
    {
        [DataMember] public string Column;

        [DataMember] public string ExpressionType;

        [DataMember] public object Value;


        public string GetSQLCondition()
        {
            return $"{Column} {ExpressionType} @0";
        }
    }
}
