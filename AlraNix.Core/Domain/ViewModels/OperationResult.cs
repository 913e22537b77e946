/*
 * Data-contract result with a success flag and a message; only those two members are serialized.
 */
using System;
using System.Runtime.Serialization;

namespace AlraNix.Domain.ViewModels
{
    [DataContract]
    public class OperationResult 
    {
        /// <summary>
        /// Leaves Successful false, so a caller must set it to report success.
        /// </summary>
        public OperationResult()
        {
        }

        public OperationResult(string errorMessage)
        {
            Successful = false;
            Message = errorMessage;
        }

        public OperationResult(Exception ex)
        {
            Successful = false;
            Message = ex.Message;
        }

        [DataMember]
        public bool Successful { get; set; }
        [DataMember]
        public string Message { get; set; }
    }
}
