/*
 * Holds an optional prioritization identifier and its time, both nullable.
 */
using System;

namespace Peldera.SastCorrelationInfra.Model
{
    public class PrioritizationTracker
    {
        public Guid? PrioritizationId { get; set; }
        public DateTime? PrioritizationTime { get; set; }
    }
}
