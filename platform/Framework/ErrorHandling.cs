using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// The default message of an error code, put on the static field that holds the code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DefaultErrorMessageAttribute : Attribute
    {
        public DefaultErrorMessageAttribute(string message) { Message = message; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// An error code; each component declares its own as static fields of a subclass.
    /// </summary>
    [Serializable]
    public class ErrorCode
    {
        [DefaultErrorMessage("The component could not be initialized.")]
        public static readonly ErrorCode ComponentInitializationError = new ErrorCode("Framework.001");

        [DefaultErrorMessage("Access denied: {0}.")]
        public static readonly ErrorCode AccessDenied = new ErrorCode("Framework.002");

        protected ErrorCode(string code)
        {
            Code = code;
        }

        public string Code { get; private set; }

        /// <summary>
        /// The message of the DefaultErrorMessage attribute on the field that holds this code.
        /// </summary>
        public string DefaultErrorMessage
        {
            get
            {
                foreach (FieldInfo codeField in GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    DefaultErrorMessageAttribute attribute = codeField.GetCustomAttribute<DefaultErrorMessageAttribute>();
                    if (attribute != null && ReferenceEquals(codeField.GetValue(null), this))
                    {
                        return attribute.Message;
                    }
                }
                return string.Empty;
            }
        }

        public override string ToString()
        {
            return Code;
        }
    }

    /// <summary>
    /// Base of the product's exceptions: an error code and the parameters of its message.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        private readonly ErrorCode _errorCode;
        private readonly object[] _parameters;

        public BaseException() { }

        public BaseException(ErrorCode code, params object[] parameters)
            : this(null, code, parameters) { }

        public BaseException(Exception wrappedException, ErrorCode code, params object[] parameters)
            : base(null, wrappedException)
        {
            _errorCode = code;
            _parameters = parameters ?? new object[0];
        }

        public BaseException(Exception wrappedException) : base(null, wrappedException) { }

        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ErrorCode ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// The code and its default message with the parameters filled in.
        /// </summary>
        public override string Message
        {
            get
            {
                if (_errorCode == null)
                {
                    return InnerException != null ? InnerException.Message : base.Message;
                }
                return _errorCode.Code + ": " + string.Format(_errorCode.DefaultErrorMessage, _parameters);
            }
        }
    }
}
