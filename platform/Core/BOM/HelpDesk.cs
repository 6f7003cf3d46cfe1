using System.Collections.Generic;
using TrackIt.Core.BOM.Administration;

namespace TrackIt.Core.BOM.HelpDesk
{
    /// <summary>
    /// The fields of a work order that change-management policies match on.
    /// </summary>
    public interface IWorkOrderPolicyFields
    {
        string Type { get; }
        string Category { get; }
        string Priority { get; }
    }

    public class WorkOrder : IWorkOrderPolicyFields
    {
        private readonly List<WorkOrder> _assignments = new List<WorkOrder>();

        public int Id { get; set; }
        public string Summary { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public string Priority { get; set; }
        public User AssignedTechnician { get; set; }

        /// <summary>
        /// The child work orders of this one.
        /// </summary>
        public List<WorkOrder> Assignments
        {
            get { return _assignments; }
        }
    }

    public class IncidentTemplate
    {
        private readonly List<WorkOrder> _assignments = new List<WorkOrder>();

        public string Name { get; set; }

        /// <summary>
        /// The work orders that the template would create, unsaved.
        /// </summary>
        public List<WorkOrder> Assignments
        {
            get { return _assignments; }
        }
    }
}
