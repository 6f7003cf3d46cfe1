/*
 * Moves requests for change, their decisions and their notes, plus notification templates, between
 * SQLite tables and business objects through a DBSession. Loading a request loads every decision
 * in Id order, and each decision loads its reviewer through UserDAO and its notes, so one Retrieve
 * runs several queries. Insert writes the request row, then its flags through Update, then one row
 * per decision followed by DecisionDAO.Update for that decision's flags. A single decision is
 * retrieved by loading its whole request.
 */
using System.Collections;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// Requests for change, each loaded with its decisions.
    /// </summary>
    public static class RequestForChangeDAO
    {
        /// <summary>
        /// Null when there is no request with that id.
        /// </summary>
        public static RequestForChange Retrieve(DBSession session, int id)
        {
            DataTable table = session.ExecuteDataTable("SELECT * FROM RequestForChange WHERE Id = @p0", id);
            // Only the first row is used.
            return table.Rows.Count == 0 ? null : Load(session, table.Rows[0]);
        }

        /// <summary>
        /// The requests of the given work orders, by Id.
        /// </summary>
        public static IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
        {
            // The list is non-generic, so its items are cast to object before being bound one
            // parameter each.
            object[] values = ids.Cast<object>().ToArray();
            // Three ids give "@p0, @p1, @p2", matching the order of the values array.
            string parameters = string.Join(", ", Enumerable.Range(0, values.Length).Select(i => "@p" + i));
            ArrayList requestForChanges = new ArrayList();
            // Results come back in request Id order whatever the order of the ids, and each row
            // triggers its own decision queries.
            foreach (DataRow row in session.ExecuteDataTable("SELECT * FROM RequestForChange WHERE WorkOrderId IN (" + parameters + ") ORDER BY Id", values).Rows)
            {
                requestForChanges.Add(Load(session, row));
            }
            return requestForChanges;
        }

        /// <summary>
        /// Inserts the request and its decisions, giving each its new Id.
        /// </summary>
        public static void Insert(DBSession session, RequestForChange requestForChange)
        {
            // The insert and the SELECT run in one command on the same connection, so
            // last_insert_rowid is this row's Id. The boxed long must be unboxed as long before it
            // is narrowed, because casting it straight to int throws.
            requestForChange.Id = (int)(long)session.ExecuteScalar("INSERT INTO RequestForChange (WorkOrderId, PolicyId, CreatedDate) VALUES (@p0, @p1, @p2); SELECT last_insert_rowid();",
                requestForChange.WorkOrderId, requestForChange.PolicyId, requestForChange.CreatedDate);
            // The flag columns are not part of the INSERT, so Update fills them here, which needs
            // the Id set on the line above.
            Update(session, requestForChange);
            foreach (Decision decision in requestForChange.Decisions)
            {
                // DecisionReviewer must be set. Status is stored as the enum name, which GetEnum
                // parses back on load.
                decision.Id = (int)(long)session.ExecuteScalar("INSERT INTO Decision (RequestForChangeId, ReviewerId, Status) VALUES (@p0, @p1, @p2); SELECT last_insert_rowid();",
                    requestForChange.Id, decision.DecisionReviewer.Id, decision.Status.ToString());
                // Passing null makes COALESCE keep whatever DecidedByUserId the new row already
                // holds.
                DecisionDAO.Update(session, decision, null);
            }
        }

        /// <summary>
        /// Writes only the six flags, by Id; WorkOrderId, PolicyId and CreatedDate are never
        /// changed after insert.
        /// </summary>
        public static void Update(DBSession session, RequestForChange requestForChange)
        {
            session.ExecuteNonQuery("UPDATE RequestForChange SET IsDecided = @p0, IsApproved = @p1, IsCancelled = @p2, IsOverdueSinceLastMonitor = @p3, " +
                "IsCancelledSinceLastMonitor = @p4, IsFinalDecisionSinceLastMonitor = @p5 WHERE Id = @p6",
                requestForChange.IsDecided, requestForChange.IsApproved, requestForChange.IsCancelled, requestForChange.IsOverdueSinceLastMonitor,
                requestForChange.IsCancelledSinceLastMonitor, requestForChange.IsFinalDecisionSinceLastMonitor, requestForChange.Id);
        }

        /// <summary>
        /// The requests whose work order summary or policy name contains the terms.
        /// </summary>
        public static DataTable Search(DBSession session, string searchTerms)
        {
            // With the LEFT JOINs, a request whose work order or policy is missing can still match
            // through the other column, because instr on a NULL side yields NULL and that
            // condition drops out. Case folding is SQLite's lower, which by default folds only
            // ASCII letters, so "Printer" finds "Replace printer toner".
            DataTable table = session.ExecuteDataTable("SELECT r.Id AS RequestForChangeId, r.WorkOrderId, w.Summary, p.Name AS PolicyName, r.IsDecided, r.IsApproved, r.IsCancelled " +
                "FROM RequestForChange r LEFT JOIN WorkOrder w ON w.Id = r.WorkOrderId LEFT JOIN ChangeManagementPolicy p ON p.Id = r.PolicyId " +
                "WHERE instr(lower(w.Summary), lower(@p0)) > 0 OR instr(lower(p.Name), lower(@p0)) > 0 ORDER BY r.Id", searchTerms ?? string.Empty);
            table.TableName = "RequestForChange";
            return table;
        }

        private static RequestForChange Load(DBSession session, DataRow row)
        {
            RequestForChange requestForChange = new RequestForChange();
            requestForChange.Id = row.GetInt("Id");
            requestForChange.WorkOrderId = row.GetInt("WorkOrderId");
            requestForChange.PolicyId = row.GetInt("PolicyId");
            requestForChange.CreatedDate = row.GetDate("CreatedDate");
            requestForChange.IsDecided = row.GetBool("IsDecided");
            requestForChange.IsApproved = row.GetBool("IsApproved");
            requestForChange.IsCancelled = row.GetBool("IsCancelled");
            requestForChange.IsOverdueSinceLastMonitor = row.GetBool("IsOverdueSinceLastMonitor");
            requestForChange.IsCancelledSinceLastMonitor = row.GetBool("IsCancelledSinceLastMonitor");
            requestForChange.IsFinalDecisionSinceLastMonitor = row.GetBool("IsFinalDecisionSinceLastMonitor");
            // Each decision gets this request as its parent, so no further query is needed to link
            // it back.
            foreach (DataRow decisionRow in session.ExecuteDataTable("SELECT * FROM Decision WHERE RequestForChangeId = @p0 ORDER BY Id", requestForChange.Id).Rows)
            {
                requestForChange.Decisions.Add(DecisionDAO.Load(session, decisionRow, requestForChange));
            }
            return requestForChange;
        }
    }

    /// <summary>
    /// The reviewers' decisions on requests for change, with their notes.
    /// </summary>
    public static class DecisionDAO
    {
        /// <summary>
        /// The decision, within its loaded request; null when there is none.
        /// </summary>
        public static Decision Retrieve(DBSession session, int id)
        {
            object requestForChangeId = session.ExecuteScalar("SELECT RequestForChangeId FROM Decision WHERE Id = @p0", id);
            // ExecuteScalar gives null when no Decision row has this Id.
            if (requestForChangeId == null)
            {
                return null;
            }
            // The match comes from a fully loaded request, so its parent link and sibling
            // decisions are populated.
            return RequestForChangeDAO.Retrieve(session, (int)(long)requestForChangeId).Decisions.Find(d => d.Id == id);
        }

        /// <summary>
        /// Stores the decision's status, reviewer and flags, and the deciding user when one is given.
        /// </summary>
        public static void Update(DBSession session, Decision decision, int? decidedByUserId)
        {
            // A null decidedByUserId leaves the stored user as it was: Update(s, d, 7) stores 7,
            // and a later Update(s, d, null) keeps 7. This method cannot set the column back to
            // NULL.
            session.ExecuteNonQuery("UPDATE Decision SET ReviewerId = @p0, Status = @p1, DecidedByUserId = COALESCE(@p2, DecidedByUserId), IsActiveSinceLastMonitor = @p3, " +
                "IsInformationRequestSinceLastMonitor = @p4, IsInformationResponseSinceLastMonitor = @p5, IsReviewerAssignedSinceLastMonitor = @p6 WHERE Id = @p7",
                decision.DecisionReviewer.Id, decision.Status.ToString(), decidedByUserId, decision.IsActiveSinceLastMonitor, decision.IsInformationRequestSinceLastMonitor,
                decision.IsInformationResponseSinceLastMonitor, decision.IsReviewerAssignedSinceLastMonitor, decision.Id);
        }

        public static void AddNote(DBSession session, Decision decision, string createdBy, string noteText)
        {
            session.ExecuteNonQuery("INSERT INTO DecisionNote (DecisionId, CreatedBy, NoteText, CreatedDate) VALUES (@p0, @p1, @p2, @p3)",
                decision.Id, createdBy, noteText, System.DateTime.Now);
            // Keeps the in-memory list in the same "CreatedBy: NoteText" form that Load builds,
            // without a reload.
            decision.Notes.Add(createdBy + ": " + noteText);
        }

        /// <summary>
        /// The user's active decisions on requests that are neither decided nor cancelled.
        /// </summary>
        public static int GetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
            // Only Pending and InformationRequested decisions count, bound as the enum names
            // Status is stored under. COUNT arrives as long.
            return (int)(long)session.ExecuteScalar("SELECT COUNT(*) FROM Decision d JOIN RequestForChange r ON r.Id = d.RequestForChangeId " +
                "WHERE d.ReviewerId = @p0 AND d.Status IN (@p1, @p2) AND r.IsDecided = 0 AND r.IsCancelled = 0",
                userId, DecisionStatusType.Pending.ToString(), DecisionStatusType.InformationRequested.ToString());
        }

        /// <summary>
        /// Called from RequestForChangeDAO.Load with the owning request, which becomes the
        /// decision's parent link.
        /// </summary>
        internal static Decision Load(DBSession session, DataRow row, RequestForChange requestForChange)
        {
            Decision decision = new Decision();
            decision.Id = row.GetInt("Id");
            decision.RequestForChange = requestForChange;
            // Null when no user has this ReviewerId.
            decision.DecisionReviewer = UserDAO.Retrieve(session, row.GetInt("ReviewerId"));
            // Throws if the stored Status text names no DecisionStatusType member.
            decision.Status = row.GetEnum<DecisionStatusType>("Status");
            decision.IsActiveSinceLastMonitor = row.GetBool("IsActiveSinceLastMonitor");
            decision.IsInformationRequestSinceLastMonitor = row.GetBool("IsInformationRequestSinceLastMonitor");
            decision.IsInformationResponseSinceLastMonitor = row.GetBool("IsInformationResponseSinceLastMonitor");
            decision.IsReviewerAssignedSinceLastMonitor = row.GetBool("IsReviewerAssignedSinceLastMonitor");
            foreach (DataRow noteRow in session.ExecuteDataTable("SELECT CreatedBy, NoteText FROM DecisionNote WHERE DecisionId = @p0 ORDER BY Id", decision.Id).Rows)
            {
                decision.Notes.Add(noteRow.GetString("CreatedBy") + ": " + noteRow.GetString("NoteText"));
            }
            return decision;
        }
    }

    /// <summary>
    /// Reads notification templates, keyed by template name together with recipient type.
    /// </summary>
    public static class TemplateDAO
    {
        /// <summary>
        /// Null when there is no template of that name for the recipient type.
        /// </summary>
        public static Template Retrieve(DBSession session, string name, RecipientType recipientType)
        {
            // The recipient type is matched by its enum name; if several rows match, only the
            // first is read.
            DataTable table = session.ExecuteDataTable("SELECT * FROM Template WHERE Name = @p0 AND RecipientType = @p1", name, recipientType.ToString());
            if (table.Rows.Count == 0)
            {
                return null;
            }
            Template template = new Template();
            template.Name = name;
            template.RecipientType = recipientType;
            template.Subject = table.Rows[0].GetString("Subject");
            template.Body = table.Rows[0].GetString("Body");
            return template;
        }
    }
}
