/*
 * Exception carrying a SELNELIXErrorCode. HResult holds the code's number, so InvalidParam gives
 * 6, unless the two-argument constructor supplies another value.
 */
using System;
using System.Runtime.Serialization;



namespace SELNELIXFramework.Interface
{
    [Serializable]
	public class FWPFException : Exception
	{
        public SELNELIXErrorCode ErrorCode;

        public FWPFException(SELNELIXErrorCode code)
        {
            ErrorCode = code;
            HResult = (int)code;
        }

        /// <summary>
        /// Here HResult takes the given result, so it can differ from ErrorCode.
        /// </summary>
        public FWPFException(SELNELIXErrorCode code, int result)
        {
            ErrorCode = code;
            HResult = result;
        }

        public FWPFException(SELNELIXErrorCode code, string message) : base(message)
        {
            ErrorCode = code;
            HResult = (int)code;
        }
    }
}
