/*
 * Delegate that builds authentication headers from a supplied request-headers creator.
 */
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public delegate IDictionary<string, string> AuthenticationHeadersFactory(IRequestHeadersCreator creator);
}
