/*
 * Abstracts building a RequestContext through a single parameterless factory method.
 */
using Peldera.Infra;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;

namespace Peldera.MicroserviceCommunication.Mvc;

public interface IHttpRequestContextCreator
{
    RequestContext Create();
}
