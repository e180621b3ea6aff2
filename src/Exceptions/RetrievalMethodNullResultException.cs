/*
 * Defines an exception type that adds nothing to Exception and offers the usual parameterless,
 * message, and message-with-inner-exception constructors, each passing straight to the base.
 */
using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Exceptions
{
    public class RetrievalMethodNullResultException : Exception
    {
        public RetrievalMethodNullResultException()
        {
        }

        public RetrievalMethodNullResultException(string message)
            : base(message)
        {
        }

        public RetrievalMethodNullResultException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
