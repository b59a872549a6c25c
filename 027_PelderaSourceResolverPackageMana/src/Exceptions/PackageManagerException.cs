/*
 * Base for package-manager failures. It holds the module type, the command with its error and
 * output, and a Status that subclasses may override, and Log hands all of these to a logger.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public abstract class PackageManagerException : Exception
    {
        public string Command { get; set; }
        public string Error { get; set; }
        public string Output { get; set; }
        public ResolvingModuleType ResolvingModuleType { get; set; }

        /// <summary>
        /// Defaults to FailedToResolve; subclasses override the getter to report their own status.
        /// </summary>
        public virtual DependencyResolverStatus Status { get; } = DependencyResolverStatus.FailedToResolve;

        protected PackageManagerException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message)
        {
            ResolvingModuleType = resolvingModuleType;
            Command = command;
            Error = error;
            Output = output;
        }

        protected PackageManagerException(string message) : base(message)
        { }


        public void Log(IExtendedLogger logger)
        {
            // Passes the message, the exception itself and an anonymous object of the four context
            // fields in a single Error call.
            logger.Error(Message, this, new { this.ResolvingModuleType, this.Command, this.Error, this.Output });
        }
    }
}
