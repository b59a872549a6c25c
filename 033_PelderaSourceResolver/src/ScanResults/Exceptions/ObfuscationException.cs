/*
 * Scan exception raised when masking scan evidence fails, carrying the underlying error as its
 * inner exception.
 */
using System;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.ScanResults.Exceptions;

public sealed class ObfuscationException(string message, Exception innerException) : ScanException(message, innerException);
