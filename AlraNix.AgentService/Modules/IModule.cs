/*
 * Defines a module as a TimeSpan Period and a Main method that takes a connection string.
 */
using System;

namespace AlraNix.Agent.Service.Modules
{
    public interface IModule
    {
        TimeSpan Period { get; }
        void Main(string connectionString);
    }
}
