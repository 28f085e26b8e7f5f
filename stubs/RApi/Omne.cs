// A stand-in for the error part of the R|API .NET library (com.omnesys.omne.om): the return codes of
// this stand-in's engine and their descriptions, and the exception its calls throw.
using System;

namespace com.omnesys.omne.om
{
    public static class OMErrors
    {
        public const int OK = 0;
        public const int NOT_FOUND = 7;
        public const int PERMISSION_DENIED = 13;
        public const int NO_SERVICE = 21;
        public const int NOT_LOGGED_IN = 22;

        public static string OMgetErrorDesc(int code)
        {
            switch (code)
            {
                case OK: return "ok";
                case NOT_FOUND: return "not found";
                case PERMISSION_DENIED: return "permission denied: bad user name or password";
                case NO_SERVICE: return "no such service";
                case NOT_LOGGED_IN: return "not logged in";
                default: return "error " + code;
            }
        }
    }

    public sealed class OmneException : Exception
    {
        public OmneException(int code, string what)
            : base(what + ": " + OMErrors.OMgetErrorDesc(code))
        {
        }
    }
}
