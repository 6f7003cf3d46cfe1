using System;
using System.Data;
using TrackIt.Core.BOM.HelpDesk;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// The help desk's work orders; an assignment is a work order whose ParentId names its parent.
    /// </summary>
    public static class WorkOrderDAO
    {
        /// <summary>
        /// The work order with its assignments and assigned technician; null when there is none.
        /// </summary>
        public static WorkOrder Retrieve(DBSession session, int id)
        {
            DataTable table = session.ExecuteDataTable("SELECT * FROM WorkOrder WHERE Id = @p0", id);
            if (table.Rows.Count == 0)
            {
                return null;
            }
            WorkOrder workOrder = Load(session, table.Rows[0]);
            foreach (DataRow row in session.ExecuteDataTable("SELECT * FROM WorkOrder WHERE ParentId = @p0 ORDER BY Id", id).Rows)
            {
                workOrder.Assignments.Add(Load(session, row));
            }
            return workOrder;
        }

        private static WorkOrder Load(DBSession session, DataRow row)
        {
            WorkOrder workOrder = new WorkOrder();
            workOrder.Id = row.GetInt("Id");
            workOrder.Summary = row.GetString("Summary");
            workOrder.Type = row.GetString("Type");
            workOrder.Category = row.GetString("Category");
            workOrder.Priority = row.GetString("Priority");
            if (row["AssignedTechnicianId"] != DBNull.Value)
            {
                workOrder.AssignedTechnician = UserDAO.Retrieve(session, row.GetInt("AssignedTechnicianId"));
            }
            return workOrder;
        }
    }
}
