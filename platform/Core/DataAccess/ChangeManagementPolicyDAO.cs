/*
 * Maps change-management policies and their reviewer links between the database and policy
 * objects, and lists approval workflows by id and name. Every read passes each policy row to Load,
 * which copies the columns and then queries the reviewer links, retrieving each reviewer user in
 * turn. Persist writes the policy row first, by insert or update, and then rewrites its whole
 * reviewer set under the policy's id. All SQL runs on the caller's DBSession with positional @p
 * parameters, and the last_insert_rowid call ties it to SQLite.
 */
using System.Data;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// Change-management policies with their reviewers (tables ChangeManagementPolicy and
    /// PolicyReviewer), and the approval workflows they name.
    /// </summary>
    public static class ChangeManagementPolicyDAO
    {
        /// <summary>
        /// The enabled policies, by Id.
        /// </summary>
        public static ChangeManagementPolicyCollection FindAllEnabledChangeManagementPolicies(DBSession session)
        {
            ChangeManagementPolicyCollection policies = new ChangeManagementPolicyCollection();
            // Each policy row costs its own reviewer query plus one user lookup per reviewer: two
            // policies with two reviewers each take 1 + 2 × (1 + 2) = 7 calls to the session and
            // UserDAO.
            foreach (DataRow row in session.ExecuteDataTable("SELECT * FROM ChangeManagementPolicy WHERE Enabled = 1 ORDER BY Id").Rows)
            {
                policies.Add(Load(session, row));
            }
            return policies;
        }

        /// <summary>
        /// Null when there is no policy with that id.
        /// </summary>
        public static ChangeManagementPolicy Retrieve(DBSession session, object id)
        {
            DataTable table = session.ExecuteDataTable("SELECT * FROM ChangeManagementPolicy WHERE Id = @p0", id);
            // Only the first row is loaded when the query returns any.
            return table.Rows.Count == 0 ? null : Load(session, table.Rows[0]);
        }

        /// <summary>
        /// Inserts a policy whose Id is 0 and gives it its new Id, else updates it; its reviewers
        /// replace the stored ones.
        /// </summary>
        public static void Persist(DBSession session, ChangeManagementPolicy policy)
        {
            // One array serves both statements: @p0 to @p12 follow the column lists of INSERT and
            // UPDATE alike, and @p13, the Id, is used only by the UPDATE's WHERE, so the order
            // here must match both lists.
            object[] values = { policy.Name, policy.Enabled, policy.Type, policy.Category, policy.Priority, policy.ApprovalWorkflowId,
                policy.NotifyReviewersOfActive, policy.NotifyReviewersOfCancelled, policy.NotifyReviewersOfFinalDecision,
                policy.NotifyReviewersOfInformationResponse, policy.NotifyReviewersOfOverdue, policy.NotifyTechnicianOfFinalDecision,
                policy.NotifyTechnicianOfRequestForInformation, policy.Id };
            if (policy.Id == 0)
            {
                // The new id is written back before the reviewer rows below, which are keyed by
                // it; the double cast unboxes the long that SQLite returns.
                policy.Id = (int)(long)session.ExecuteScalar("INSERT INTO ChangeManagementPolicy (Name, Enabled, Type, Category, Priority, ApprovalWorkflowId, " +
                    "NotifyReviewersOfActive, NotifyReviewersOfCancelled, NotifyReviewersOfFinalDecision, NotifyReviewersOfInformationResponse, " +
                    "NotifyReviewersOfOverdue, NotifyTechnicianOfFinalDecision, NotifyTechnicianOfRequestForInformation) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12); SELECT last_insert_rowid();", values);
            }
            else
            {
                session.ExecuteNonQuery("UPDATE ChangeManagementPolicy SET Name = @p0, Enabled = @p1, Type = @p2, Category = @p3, Priority = @p4, " +
                    "ApprovalWorkflowId = @p5, NotifyReviewersOfActive = @p6, NotifyReviewersOfCancelled = @p7, NotifyReviewersOfFinalDecision = @p8, " +
                    "NotifyReviewersOfInformationResponse = @p9, NotifyReviewersOfOverdue = @p10, NotifyTechnicianOfFinalDecision = @p11, " +
                    "NotifyTechnicianOfRequestForInformation = @p12 WHERE Id = @p13", values);
            }
            // Deleting every link first makes the stored reviewers equal the current list, so a
            // reviewer removed from the list is dropped; an empty list leaves the policy with
            // none.
            session.ExecuteNonQuery("DELETE FROM PolicyReviewer WHERE PolicyId = @p0", policy.Id);
            foreach (User reviewer in policy.Reviewers)
            {
                // OR IGNORE makes SQLite skip a row that breaks a table constraint instead of
                // failing the persist.
                session.ExecuteNonQuery("INSERT OR IGNORE INTO PolicyReviewer (PolicyId, UserId) VALUES (@p0, @p1)", policy.Id, reviewer.Id);
            }
        }

        public static void Delete(DBSession session, ChangeManagementPolicy policy)
        {
            // Both statements share @p0; reviewer links go first, so none is left pointing to a
            // removed policy.
            session.ExecuteNonQuery("DELETE FROM PolicyReviewer WHERE PolicyId = @p0; DELETE FROM ChangeManagementPolicy WHERE Id = @p0", policy.Id);
        }

        /// <summary>
        /// True when the user reviews for any policy.
        /// </summary>
        public static bool IsReviewerOnAnyPolicy(DBSession session, int userId)
        {
            // COUNT(*) comes back as a boxed long, hence the cast before the comparison.
            return (long)session.ExecuteScalar("SELECT COUNT(*) FROM PolicyReviewer WHERE UserId = @p0", userId) > 0;
        }

        private static ChangeManagementPolicy Load(DBSession session, DataRow row)
        {
            ChangeManagementPolicy policy = new ChangeManagementPolicy();
            policy.Id = row.GetInt("Id");
            policy.Name = row.GetString("Name");
            policy.Enabled = row.GetBool("Enabled");
            policy.Type = row.GetString("Type");
            policy.Category = row.GetString("Category");
            policy.Priority = row.GetString("Priority");
            policy.ApprovalWorkflowId = row.GetInt("ApprovalWorkflowId");
            policy.NotifyReviewersOfActive = row.GetBool("NotifyReviewersOfActive");
            policy.NotifyReviewersOfCancelled = row.GetBool("NotifyReviewersOfCancelled");
            policy.NotifyReviewersOfFinalDecision = row.GetBool("NotifyReviewersOfFinalDecision");
            policy.NotifyReviewersOfInformationResponse = row.GetBool("NotifyReviewersOfInformationResponse");
            policy.NotifyReviewersOfOverdue = row.GetBool("NotifyReviewersOfOverdue");
            policy.NotifyTechnicianOfFinalDecision = row.GetBool("NotifyTechnicianOfFinalDecision");
            policy.NotifyTechnicianOfRequestForInformation = row.GetBool("NotifyTechnicianOfRequestForInformation");
            // Reviewers load in UserId order, not the order they were saved in: a list saved as
            // Bob (id 2) then Alice (id 1) loads as Alice, Bob.
            foreach (DataRow reviewerRow in session.ExecuteDataTable("SELECT UserId FROM PolicyReviewer WHERE PolicyId = @p0 ORDER BY UserId", policy.Id).Rows)
            {
                policy.Reviewers.Add(UserDAO.Retrieve(session, reviewerRow.GetInt("UserId")));
            }
            return policy;
        }
    }

    public static class ApprovalWorkflowDAO
    {
        public static ApprovalWorkflowInfoCollection GetAllInfos(DBSession session)
        {
            ApprovalWorkflowInfoCollection infos = new ApprovalWorkflowInfoCollection();
            // Reads only Id and Name, in Id order.
            foreach (DataRow row in session.ExecuteDataTable("SELECT Id, Name FROM ApprovalWorkflow ORDER BY Id").Rows)
            {
                ApprovalWorkflowInfo info = new ApprovalWorkflowInfo();
                info.Id = row.GetInt("Id");
                info.Name = row.GetString("Name");
                infos.Add(info);
            }
            return infos;
        }
    }
}
