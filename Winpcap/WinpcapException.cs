/*
 * Exception for capture failures; the StringBuilder overload appends the error buffer's text to
 * the message after a space.
 */
using System;
using System.Text;

namespace Winpcap
{
    public class WinpcapException : Exception
    {
        #region Constructors

        public WinpcapException(String message)
            : base(message)
        {
        }

        public WinpcapException(String message, StringBuilder errbuf)
            : base(String.Format("{0} {1}", message, errbuf))
        {
        }

        public WinpcapException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
