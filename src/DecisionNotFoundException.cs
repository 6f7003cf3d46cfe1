/*
 * Exception type for a decision that could not be found; the wrapping constructor tags it with the
 * DecisionNotFound error code, and the protected constructor rebuilds it from serialized data.
 */
using System;
using System.Runtime.Serialization;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Business.ChangeManagement
{
    [Serializable]
    public class DecisionNotFoundException : ChangeManagementException
    {
        public DecisionNotFoundException()
        {
        }

        public DecisionNotFoundException(Exception wrappedException, params object[] parameters)
            : base(wrappedException, ChangeManagementErrorCode.DecisionNotFound, parameters)
        {
        }        
        #region Serialization Constructor

        protected DecisionNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}        

        #endregion
    }
}
