/*
 * Defines an exception type that carries no message, data or inner exception.
 */
using System;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Machine.Hosting
{
    public class ApplicationExitException : Exception
    {
        public ApplicationExitException()
            : base()
        {
        }
    }
}
