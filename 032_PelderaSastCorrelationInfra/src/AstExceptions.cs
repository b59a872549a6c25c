/*
 * Defines two exception types: EngineException keeps a Reason string and, when a message is also
 * given, folds both into one formatted scan-failure text; NoSupportedLanguagesException only
 * passes its message through.
 */
using Newtonsoft.Json;
using System;

namespace Peldera.SastCorrelationInfra
{
    public sealed class EngineException : Exception
    {
        public string Reason { get; }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing, filling Reason from the reason
        /// value; Message then stays the default Exception text.
        /// </summary>
        [JsonConstructor]
        public EngineException(string reason)
        {
            Reason = reason;
        }

        public EngineException(string reason, string message) : base(
            $"Engine scan failed for {reason}, inner message : [{message}]")
        {
            Reason = reason;
        }

        public EngineException(string reason, string message, Exception innerException) : base(
            $"Engine scan failed for {reason}, inner message : [{message}]", innerException)
        {
            Reason = reason;
        }
    }

    public class NoSupportedLanguagesException : Exception
    {
        public NoSupportedLanguagesException(string message) : base(message)
        {
        }
    }
}
