using System;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// In cases that we need to parse exit code and we need to place the same attribute in every exception
    /// The general exception is to be used as inheritance.
    /// All child exceptions must have Status property
    /// </summary>
    public abstract class PackageManagerException : Exception
    {
        /// <summary>
        /// Command, Error and Output hold the failed command and its streams for Log.
        /// </summary>
        public string Command { get; set; }
        public string Error { get; set; }
        public string Output { get; set; }

        public ResolvingModuleType ResolvingModuleType { get; set; }

        /// <summary>
        /// Subclasses override this to report a more specific status; the default is
        /// FailedToResolve.
        /// </summary>
        public virtual DependencyResolverStatus Status { get; } = DependencyResolverStatus.FailedToResolve;

        protected PackageManagerException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message)
        {
            ResolvingModuleType = resolvingModuleType;
            Command = command;
            Error = error;
            Output = output;
        }

        /// <summary>
        /// Leaves ResolvingModuleType at Unknown unless a subclass sets it.
        /// </summary>
        protected PackageManagerException(string message) : base(message)
        {
        }

        /// <summary>
        /// Logs the message with this exception and the command details as structured data.
        /// </summary>
        public void Log(IExtendedLogger logger)
        {
            logger.Error(Message, this, new
            {
                ResolvingModuleType = ResolvingModuleType,
                Command = Command,
                Error = Error,
                Output = Output
            });
        }
    }
}
