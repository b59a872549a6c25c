using System;
using Peldera.Infra;

namespace Peldera.SastCorrelationInfra.Model
{
    public class SastResultsDto
    {
        public string SastRawResults { get; set; }

        /// <summary>
        /// Compression runs in the constructor, so the property never holds the raw text after
        /// construction.
        /// </summary>
        public SastResultsDto(string sastRawResults)
        {
            // The handling:
            // 1. 'Converting string to bytes'
            // 2. 'Converting to base64 string'
            // Is done here, rather in the 'SastServerClient'
            // or in one of its dependencies. Mostly due to the following 
            // keywords: Simplicity and Separation of concerns.
            this.SastRawResults = sastRawResults;
            this.CompressSastResults();
        }

        // Compress
        public void CompressSastResults()
        {
            // One pair of surrounding double quotes is removed, so "\"abc\"" becomes "abc". Null
            // input throws here.
            var trimmedResults = this.SastRawResults.Trim();
            if(trimmedResults.Length >= 2 && trimmedResults.StartsWith("\"") && trimmedResults.EndsWith("\""))
            {
                trimmedResults = trimmedResults.Substring(1,trimmedResults.Length-2).Trim();
                this.SastRawResults = trimmedResults;
            }
            
            // Input that already parses as base64 is kept as is, so plain text that happens to be
            // valid base64 is not compressed.
            if(IsBase64String(this.SastRawResults))
            {
                // Nothing to do.
                return;
            }
            
            var compressedBytes = StringCompressor.CompressString(trimmedResults);
            this.SastRawResults = Convert.ToBase64String(compressedBytes);
        }

        private bool IsBase64String(string base64)
        {
            // The buffer is sized to the string length, which is always enough for the decoded
            // bytes.
            var buffer = new Span<byte>(new byte[base64.Length]);
            
            return Convert.TryFromBase64String(base64, buffer, out _);
        }
    }
}
