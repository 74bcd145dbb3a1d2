using System;
using System.Diagnostics;
using System.Security;

namespace Renvolia.WES.Models
{
	/// <summary>Description of a request error</summary>
	[DebuggerDisplay("Code={" + nameof(Code) + "}, Reason={" + nameof(Reason) + "}, Message={" + nameof(Message) + "}")]
	public sealed class WesError
    {
        /// <summary>Error code</summary>
        public WesErrorCode Code { get; set; }

        /// <summary>Short identifier of the error</summary>
        public string Reason { get; set; }

        /// <summary>Human readable description of the error</summary>
        public string Message { get; set; }

        /// <summary>Name of the parameter (or argument) that triggered this error (if any)</summary>
        public string Param { get; set; }

        /// <summary>Value of the parameter (or argument) that triggered this error (if any)</summary>
        public string Value { get; set; }

        /// <summary>Details of the called method stack</summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Reason is the short type name of the exception. The inner exception and its stack trace
        /// are not kept. A null error throws NullReferenceException.
        /// </summary>
        public static WesError ServerError(Exception error)
        {
            return new WesError {Code = WesErrorCode.ServerError, Reason = error.GetType().Name, Message = error.Message};
        }

        public static WesError ServerError(string reason, string message = null)
        {
            return new WesError {Code = WesErrorCode.ServerError, Reason = reason, Message = message};
        }

        public static WesError JobNotFound(string jobId, string message = null)
        {
            return new WesError {Code = WesErrorCode.InvalidOperation, Reason = "JobNotFound", Value = jobId, Message = message};
        }

        public static WesError MissingDeviceId(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.InvalidRequest,
                Reason = "MissingDeviceId",
                Message = message ?? "The Device ID is required for this operation"
            };
        }

        public static WesError MissingSessionId(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.InvalidRequest,
                Reason = "MissingSessionId",
                Message = message ?? "The user Session ID is required for this operation"
            };
        }

        public static WesError MissingBody(string message = null)
        {
            return new WesError {Code = WesErrorCode.InvalidRequest, Reason = "MissingBody", Message = message ?? "Request body is missing"};
        }

        public static WesError InvalidBody(string message = null)
        {
            return new WesError {Code = WesErrorCode.InvalidRequest, Reason = "InvalidBody", Message = message ?? "Request body is invalid"};
        }

        public static WesError MissingArgument(string name, string message = null)
        {
            return new WesError {Code = WesErrorCode.InvalidRequest, Reason = "MissingArgument", Param = name, Message = message ?? "Argument " + name + " is missing"};
        }

        public static WesError InvalidArgument(string name, string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.InvalidRequest,
                Reason = "InvalidArgument",
                Param = name,
                Message = message ?? ("Invalid value for argument " + name + ".")
            };
        }

        /// <summary>
        /// The card id is stored in Param, not Value. It is lost when this error becomes a
        /// SecurityException.
        /// </summary>
        public static WesError SelfRegistrationRequired(string message = null, string cardId = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "SelfRegistrationRequired",
                Message = message ?? "Self registration is required", Param = cardId
            };
        }

        /// <summary>
        /// Without a message this gives the same text as InvalidUserCredentials. Only the caller's
        /// reason tells them apart.
        /// </summary>
        public static WesError LoginError(string reason, string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = reason,
                Message = message ?? "Invalid user credentials"
            };
        }

        public static WesError InvalidUserCredentials(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "InvalidUserCredentials",
                Message = message ?? "Invalid user credentials"
            };
        }

        public static WesError InvalidSessionId(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "InvalidSessionId",
                Message = message ?? "The user Session ID is invalid"
            };
        }

        public static WesError UnauthorizedDevice(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "UnauthorizedDevice",
                Message = message ?? "Unauthorized device"
            };
        }

        public static WesError WesLicenseError(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "WesLicense",
                Message = message ?? "No Wes License available"
            };
        }

        public static WesError AccessDenied(string message = null)
        {
            return new WesError {Code = WesErrorCode.AuthenticationError, Reason = "AccessDenied", Message = message ?? "Access is denied"};
        }

        public static WesError ConfigError(string reason, string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.ConfigError,
                Reason = reason,
                Message = message ?? "Invalid device configuration"
            };
        }

        /// <summary>
        /// Reason is left null, so the converted exception has no "Reason:" line.
        /// </summary>
        public static WesError EmergencyMode(string msg = null)
        {
            return new WesError {Code = WesErrorCode.EmergencyMode, Message = msg ?? "Emergency mode is set on the server"};
        }

        /// <summary>
        /// Message stays null unless given.
        /// </summary>
        public static WesError PaymentError(string reason, string msg = null)
        {
            return new WesError {Code = WesErrorCode.PaymentFault, Reason = reason, Message = msg};
        }

        public static WesError AccountDisabled(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "AccountDisabled",
                Message = message ?? "Account is disabled"
            };
        }

        public static WesError AccountExpired(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "AccountExpired",
                Message = message ?? "Account has expired"
            };
        }

        public static WesError SecondAuthenticationRequired(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.AuthenticationError,
                Reason = "SecondAuthenticationRequired",
                Message = message ?? "Second authentication is required"
            };
        }

        public static WesError InvalidProtocolVersion(string message = null)
        {
            return new WesError
            {
                Code = WesErrorCode.InvalidRequest,
                Reason = "InvalidProtocolVersion",
                Message = message ?? "Specified protocol version is not supported"
            };
        }

        /// <summary>
        /// Maps the error to a standard exception. Value and StackTrace are never carried over, and
        /// Param is used only for InvalidRequest errors.
        /// </summary>
        public Exception ToDotNetException()
        {
            switch (Code)
            {
                case WesErrorCode.InvalidRequest:
                {
                    switch (Reason)
                    {
                        case "InvalidArgument":
                            return new ArgumentException(Message, Param);
                        case "MissingArgument":
                            // ArgumentNullException takes the parameter name first, unlike
                            // ArgumentException below. Keep this order when editing.
                            return new ArgumentNullException(Param, Message);
                        default:
                            return new ArgumentException(Message, Param);
                    }
                }
                case WesErrorCode.AuthenticationError:
                    // Param is dropped here. For example, Reason "AccessDenied" with the default
                    // message gives "AccessDenied : Access is denied".
                    return new SecurityException(Reason + " : " + Message);

                default:
                    // Code prints as its enum name, and a null Message prints as nothing. For
                    // example, JobNotFound("12") gives "InvalidOperation: \r\nReason:
                    // JobNotFound".
                    return new InvalidOperationException(Code + ": " + Message + (Reason == null ? string.Empty : "\r\nReason: " + Reason));
            }
        }

        /// <summary>The error wrapped as the { "Error": ... } body that the WES web clients read</summary>
        public object AsSmartError()
        {
            return new { Error = this };
        }
    }
}
