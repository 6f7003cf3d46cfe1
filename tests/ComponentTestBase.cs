/*
 * Gives every test a fresh, separate component. The constructor makes a uniquely named temporary
 * folder, points the component configuration at it, clears the pickup folder setting, resets the
 * factory's cached static set-up, opens a database file inside the folder and gets the service
 * from the factory. Helpers add rows by SQL, persist a policy through the service and read back
 * the written e-mails. Dispose releases the service and session before deleting the folder. The
 * assembly attribute runs tests one at a time because the configuration folder, pickup folder and
 * factory state are static and shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.SystemNotification;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackIt.Business.ChangeManagement.Tests
{
    /// <summary>
    /// Each test gets its own configuration folder, pickup folder and database, and the component
    /// from the factory as a caller gets it. The factory's one-time set-up is reset first, since a
    /// test may change the configuration it reads.
    /// </summary>
    public abstract class ComponentTestBase : IDisposable
    {
        /// <summary>
        /// Both the database session and the factory get these credentials, so the service and the
        /// session act as one caller holding both change-management operations.
        /// </summary>
        protected static readonly SecurityCredentials Granted = new SecurityCredentials("admin",
            ChangeManagementSecurableOperations.ViewRequestForChange, ChangeManagementSecurableOperations.ReassignDecisionReviewer);

        /// <summary>
        /// A new GUID per instance, and xUnit builds a new instance for each test, so no two tests
        /// share files.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "trackit-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly DBSession Session;
        protected ChangeManagement Service;

        protected ComponentTestBase()
        {
            Directory.CreateDirectory(Folder);
            // Set before the factory is reset and asked for the service, so its one-time set-up
            // reads this test's configuration.
            RampComponentConfiguration.ConfigurationDirectory = Folder;
            // Cleared so the previous test's pickup folder, which that test's Dispose deleted, is
            // not reused.
            Email.PickupDirectory = null;
            ResetFactory();
            // The database file sits inside Folder, so the recursive delete in Dispose removes it
            // too.
            Session = new DBSession(Path.Combine(Folder, "trackit.db"), Granted);
            Service = ChangeManagementFactory.GetInstance(Granted);
        }

        public void Dispose()
        {
            // The service and session are disposed before the folder is deleted, since the
            // database file lives in that folder.
            Service.Dispose();
            Session.Dispose();
            Directory.Delete(Folder, true);
        }

        protected static void ResetFactory()
        {
            foreach (string field in new[] { "_isInitialized", "_observer", "_observerClassType" })
            {
                // Sets _isInitialized to false and the two observer fields to null. The cast boxes
                // false so that both branches have the type object. A renamed field makes GetField
                // return null and SetValue throw NullReferenceException.
                typeof(ChangeManagementFactory).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, field == "_isInitialized" ? (object)false : null);
            }
        }

        /// <summary>
        /// Does not reset the factory, so callers that need the new classes loaded call
        /// ResetFactory afterwards.
        /// </summary>
        protected static void SaveDeployment(string implementationClass, string observerClass)
        {
            ConfigurationSection configuration = ChangeManagement.Configuration;
            configuration.SetParameterAttributeValue("deployment", "implementationClass", implementationClass);
            configuration.SetParameterAttributeValue("deployment", "observerClass", observerClass);
            ChangeManagement.SaveConfiguration(configuration);
        }

        protected int AddUser(string name, string emailAddress, bool isTechnician = false)
        {
            // SQLite's last_insert_rowid() comes back as a boxed long, so it is unboxed to long
            // before narrowing; a direct (int) cast of the object would throw
            // InvalidCastException.
            return (int)(long)Session.ExecuteScalar("INSERT INTO Users (Name, EmailAddress, IsTechnician) VALUES (@p0, @p1, @p2); SELECT last_insert_rowid();", name, emailAddress, isTechnician);
        }

        protected int AddWorkOrder(string summary, string type, string category, string priority, int? technicianId = null, int? parentId = null)
        {
            // Values bind to @p0 onwards in column order, so parentId, last in the signature, goes
            // first.
            return (int)(long)Session.ExecuteScalar("INSERT INTO WorkOrder (ParentId, Summary, Type, Category, Priority, AssignedTechnicianId) VALUES (@p0, @p1, @p2, @p3, @p4, @p5); SELECT last_insert_rowid();",
                parentId, summary, type, category, priority, technicianId);
        }

        /// <summary>
        /// Persists a policy, built by the service, on the type criterion alone.
        /// </summary>
        protected ChangeManagementPolicy PersistPolicy(string name, string type, int approvalWorkflowId, params int[] reviewerIds)
        {
            ChangeManagementPolicy policy = Service.BuildChangeManagementPolicy();
            policy.Name = name;
            policy.Type = type;
            policy.ApprovalWorkflowId = approvalWorkflowId;
            policy.Reviewers.AddRange(reviewerIds.Select(id => UserDAO.Retrieve(Session, id)));
            Service.PersistChangeManagementPolicy(Session, policy);
            return policy;
        }

        /// <summary>
        /// The headers and body of each e-mail in the pickup folder.
        /// </summary>
        protected string[] Mails()
        {
            string pickup = Email.PickupDirectory;
            // Directory.Exists is false for a null or missing path, which gives an empty array
            // rather than an exception.
            return Directory.Exists(pickup) ? Directory.GetFiles(pickup, "*.eml").Select(File.ReadAllText).ToArray() : new string[0];
        }
    }
}
