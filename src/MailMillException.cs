using System;


namespace MailMill
{
    // Makes it easier do differentiate between exceptions
    public class MailMillException : ApplicationException
    {
        // Used internally to pass along this type of exception
        internal MailMillException()
        {
        }

        // Use this whenever throwing one of your own exceptions
        internal MailMillException(string message) : base(message)
        {
        }

        // Use this whenever doing "outer exception" work
        // Remember: the inner exception is often the one you want when debugging
        internal MailMillException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
