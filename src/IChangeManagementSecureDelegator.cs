/*
 * Declares the contract for change management over help-desk work orders. It covers checking
 * whether a work order is under change control, matching and applying policies, acting on review
 * decisions for a request for change, and managing policies, searches and previews. Nearly every
 * operation takes the caller's SecurityCredentials, and most also take a DBSession, so the caller
 * supplies both on each call. Lifecycle hooks and IDisposable let a host initialize, reinitialize
 * and tear down an implementation.
 */
using System;
using System.Data;
using System.Collections;

using TrackIt.Framework.Component;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using TrackIt.Core.Security;
using TrackIt.Core.Credential;
using TrackIt.Core.Localization;
using TrackIt.Core.Configuration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Administration;
using TrackIt.Utility.Common;

namespace TrackIt.Business.ChangeManagement
{
    using HelpDesk = TrackIt.Core.BOM.HelpDesk;
    using Notification = TrackIt.Core.BOM.Notification;

    /// <summary>
    /// Extends IDisposable, so holders must dispose an instance when done; OnDispose and OnRelease
    /// are separate members declared alongside Dispose.
    /// </summary>
    public interface IChangeManagementSecureDelegator : IDisposable
    {
        InstanceInformation GetInstanceInformation();
        
        bool HasPendingRequestForChange( SecurityCredentials credentials, DBSession dbSession, int workOrderId );
        /// <summary>
        /// The work-order checks have overloads that take either an id or a loaded
        /// HelpDesk.WorkOrder; the out overloads also return a RequestForChange through their last
        /// parameter.
        /// </summary>
        bool IsChangeControlled( SecurityCredentials credentials, DBSession dbSession, int workOrderId );        
        bool IsChangeControlled( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder );
        bool IsChangeControlled( SecurityCredentials credentials, DBSession dbSession, int workOrderId, out RequestForChange requestForChange );
        bool IsChangeControlled( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder, out RequestForChange requestForChange );

        /// <summary>
        /// Both overloads return a bool and pass the policy through an out parameter; one needs a
        /// full WorkOrder, the other only the HelpDesk.IWorkOrderPolicyFields it is given.
        /// </summary>
        bool TryGetPolicy( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy );
        bool TryGetPolicy( SecurityCredentials credentials, DBSession dbSession, HelpDesk.IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy );

        /// <summary>
        /// The policy is passed in explicitly, so a caller can pass the one found by TryGetPolicy.
        /// </summary>
        void ApplyPolicy( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy );

        /// <summary>
        /// Decision actions are addressed by decisionId; the two approve overloads differ only in
        /// whether noteText is passed, and RespondToInformationRequest is the only one without a
        /// userId.
        /// </summary>
        void ApproveRequestForChange( SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText );
        void ApproveRequestForChange( SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy );
        RequestForChange GetRequestForChange( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder );
        RequestForChange GetRequestForChange( SecurityCredentials credentials, DBSession dbSession, int requestForChangeId );
        void RejectRequestForChange( SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText );
        void RespondToInformationRequest( SecurityCredentials credentials, DBSession dbSession, int decisionId, string noteCreatedBy, string noteText );
        void RequestInformation( SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText );
        /// <summary>
        /// The plural and singular forms take different ids: a requestForChangeId for
        /// SendReviewersManualEmail and a decisionId for SendReviewerManualEmail.
        /// </summary>
        void SendReviewersManualEmail( SecurityCredentials credentials, DBSession dbSession, int requestForChangeId );
        void SendReviewerManualEmail( SecurityCredentials credentials, DBSession dbSession, int decisionId );

        void ReassignDecisionReviewer( SecurityCredentials credentials, DBSession dbSession, int decisionId, User user );

        void CancelRequestForChange( SecurityCredentials credentials, DBSession dbSession, RequestForChange requestForChange );

        bool IsChangeReviewerOnPolicy( SecurityCredentials credentials, DBSession dbSession, User user );
        /// <summary>
        /// Both checks return a bool and fill a ChangeManagementPoliciesByWorkOrder through an out
        /// parameter; HasMatchingPolicies adds a checkAssignments flag.
        /// </summary>
        bool HasAssignmentsMatchingPolicies( SecurityCredentials credentials, DBSession dbSession, HelpDesk.IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate );
        bool HasMatchingPolicies( SecurityCredentials credentials, DBSession dbSession, HelpDesk.WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder );

        /// <summary>
        /// BuildChangeManagementPolicy takes no DBSession, unlike Persist and Delete, so building a
        /// policy and saving it are separate calls.
        /// </summary>
        ChangeManagementPolicy BuildChangeManagementPolicy( SecurityCredentials credentials );
        void PersistChangeManagementPolicy( SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy );
        void DeleteChangeManagementPolicy( SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy );
        Decision GetDecision( SecurityCredentials credentials, DBSession dbSession, int decisionId );
        /// <summary>
        /// Search is two steps: the SearchHandler returned for the terms is then passed to
        /// GetChangeManagementSearchResults to get a DataSet.
        /// </summary>
        SearchHandler SearchChangeManagement( SecurityCredentials credentials, DBSession session, string searchTerms );
        DataSet GetChangeManagementSearchResults( SecurityCredentials credentials, DBSession session, SearchHandler searchHandler );
        Notification.Message BuildManualNotificationMessageFromTemplate( SecurityCredentials credentials, DBSession session, RequestForChange rfc, Decision decision );

        string GetRequestForChangePreview( SecurityCredentials credentials, DBSession dbSession, int id );

        /// <summary>
        /// Unlike the request preview, which is looked up by id with a DBSession, the policy
        /// preview works only from the policy object passed in.
        /// </summary>
        string GetChangeManagementPolicyPreview( SecurityCredentials credentials, ChangeManagementPolicy policy );

        ChangeManagementPolicyCollection GetAllChangeManagementPolicies( SecurityCredentials credentials, DBSession session );
        ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos( SecurityCredentials credentials, DBSession session );
        /// <summary>
        /// The policy id is typed object, unlike the int ids used elsewhere in this interface.
        /// </summary>
        ChangeManagementPolicy GetChangeManagementPolicy( SecurityCredentials credentials, DBSession session, object id );
        /// <summary>
        /// Takes and returns untyped IList collections, so element types are not checked at compile
        /// time.
        /// </summary>
        IList FindRequestForChangesByWorkOrderIdList( SecurityCredentials credentials, DBSession session, IList ids );

        int GetViewableDecisionCountForReviewer( SecurityCredentials credentials, DBSession session, int userId );

        /// <summary>
        /// OnInit and OnReinit receive untyped initData, while OnRegister, OnDispose and OnRelease
        /// take no arguments.
        /// </summary>
        void OnInit( object initData );
        void OnReinit( object initData );
        void OnRegister();
        void OnDispose();
        void OnRelease();
    }
} 
