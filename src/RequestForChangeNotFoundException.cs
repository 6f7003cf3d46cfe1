/*
 * Exception type for a request for change that could not be found; the wrapping constructor fixes
 * the error code to RequestForChangeNotFound and passes the extra parameters to the base, and the
 * protected constructor supports deserialization.
 */
using System;
using System.Runtime.Serialization;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Business.ChangeManagement
{
    [Serializable]
    public class RequestForChangeNotFoundException : ChangeManagementException
    {
        public RequestForChangeNotFoundException()
        {
        }

        public RequestForChangeNotFoundException(Exception wrappedException, params object[] parameters)
            : base(wrappedException, ChangeManagementErrorCode.RequestForChangeNotFound, parameters)
        {
        }     
        #region Serialization Constructor

        protected RequestForChangeNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }        

        #endregion
    }
}
