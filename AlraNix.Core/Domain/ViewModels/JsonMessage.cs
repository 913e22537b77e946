/*
 * Reply envelope for JSON: the parameterless constructor means success, and an exception means
 * failure with its message as Description.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class JsonMessage
    {
        public JsonMessage(Exception ex)
        {
            IsOk = false;
            Description = ex.Message;
        }

        public JsonMessage(bool isOk)
        {
            IsOk = isOk;
        }

        public JsonMessage()
            : this(true)
        {
        }

        public bool IsOk { get; set; }

        public string Description { get; set; }

        public object Data { get; set; }
    }
}
