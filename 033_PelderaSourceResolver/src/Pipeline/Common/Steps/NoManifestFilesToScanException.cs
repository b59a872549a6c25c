/*
 * Signals that local resolution produced no manifest configurations; ResolutionResultsAggregator
 * stops reading results when it meets this as an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.Pipeline.Common.Steps
{
    [Serializable]
    public class NoManifestFilesToScanException : Exception
    {
        public NoManifestFilesToScanException()
        {
        }

        public NoManifestFilesToScanException(string message) : base(message)
        {
        }

        public NoManifestFilesToScanException(string message, Exception inner) : base(message, inner)
        {
        }
        
        /// <summary>
        /// Serialization constructor that goes with the [Serializable] attribute.
        /// </summary>
        protected NoManifestFilesToScanException(
            SerializationInfo info, 
            StreamingContext context) : base(info, context)
        {
        }
    }
}
