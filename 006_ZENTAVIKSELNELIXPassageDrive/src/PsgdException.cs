/*
 * An exception that carries a PsgdErr code; both constructors also copy the code into HResult, so
 * code that reads only Exception.HResult, such as Log.WriteException callers, sees the PsgdErr
 * value.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// PsgdErr を運ぶ例外
    /// </summary>
    [Serializable]
    public partial class PsgdException : Exception
    {
        public PsgdErr PsgdErr { get; private set; }

        public PsgdException(PsgdErr psgdErr)
            : base(psgdErr.ToString())
        {
            PsgdErr = psgdErr;
            HResult = (int)psgdErr;
        }

        public PsgdException(PsgdErr psgdErr, string message)
            : base(message)
        {
            PsgdErr = psgdErr;
            HResult = (int)psgdErr;
        }
    }
}
