/*
 * Pairs a task with a list of complex-order exception strings.
 */
using System.Collections.Generic;

using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public sealed class UpdateTaskResult
    {
        public Models.Task Task { get; set; }
        public List<string> ComplexOrderExceptions { get; set; }
    }
}
