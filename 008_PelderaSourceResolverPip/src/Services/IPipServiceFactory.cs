namespace Peldera.SourceResolver.Pip.Services
{
    public interface IPipServiceFactory
    {
        /// <summary>
        /// A new service, with its own virtual environment, for one requirements file.
        /// </summary>
        IPipService Create();
    }
}
