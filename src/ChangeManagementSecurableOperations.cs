/*
 * Registers two securable operations, viewing a request for change and reassigning a decision
 * reviewer, on one shared instance under the "Change Management" security domain.
 */
using TrackIt.Utility.Common.Logging;
using TrackIt.Core.Security;

namespace TrackIt.Business.ChangeManagement
{
    public class ChangeManagementSecurableOperations : ComponentSecurableOperations
    {
        protected ChangeManagementSecurableOperations()
        {
            AddOperation(ViewRequestForChange);
            AddOperation(ReassignDecisionReviewer);
        }

        public static ChangeManagementSecurableOperations Instance
        {
            get { return _instance; }
        }

        private static readonly int ReassignReviewerMetadataId = 6330;
        private static readonly int ViewRequestForChangeMetadataId = 6329;

        protected static string SecurityDomain = "Change Management";

        public static readonly SecurableOperation ReassignDecisionReviewer = CreateOperation(SecurityDomain, "ReassignDecisionReviewer", Localizer[ReassignReviewerMetadataId], SecurableOperationPermission.Read);
        public static readonly SecurableOperation ViewRequestForChange = CreateOperation(SecurityDomain, SecurableDataPermission.Access.ToString(), Localizer[ViewRequestForChangeMetadataId], SecurableOperationPermission.Read);

        /// <summary>
        /// Static field initializers run in textual order, so both operations and the values they
        /// use already exist when this constructor calls AddOperation; placing this line above them
        /// would pass null.
        /// </summary>
        private static ChangeManagementSecurableOperations _instance = new ChangeManagementSecurableOperations();
    }
}
