/*
 * Holds nullable resolution and reaction times, a nullable time-left number and a service level
 * name.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class SLAView
    {
        public DateTime? ResolutionTime { get; set; }

        public double? ResolutionTimeLeft { get; set; }

        public DateTime? ReactionTime { get; set; }

        public string ServiceLevelName { get; set; }
    }
}
