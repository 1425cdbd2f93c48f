/*
 * Exception for cloud operations, created with or without a message.
 */
using System;

namespace Lorrevio.Cloud
{
    public class CloudException : Exception
    {

        public CloudException()
            : base()
        {
        }

        public CloudException(string message)
            : base(message)
        {
        }
    }
}
