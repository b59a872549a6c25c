namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Key for an embedded resource on a type
    /// </summary>
    public class EmbeddedResourceKey
    {
        public string ResourceName { get; }

        // ReSharper disable once MemberCanBePrivate.Global
        public Type ResourceNamespaceType { get; }

        /// <summary>
        /// The assembly always comes from the namespace type, so the resource must be embedded in
        /// that type's assembly.
        /// </summary>
        public Assembly ResourceAssembly => this.ResourceNamespaceType.Assembly;

        /// <summary>
        /// Protected so keys are only built through the generic subclass, which fixes the namespace
        /// type at compile time.
        /// </summary>
        protected EmbeddedResourceKey(string resourceName, Type resourceNamespaceType)
        {
            this.ResourceName          = resourceName;
            this.ResourceNamespaceType = resourceNamespaceType;
        }
    }

    /// <inheritdoc cref="EmbeddedResourceKey" />
    /// <summary>
    ///The generic type passed will be used to get reference to embedded resource via the namespace it resides
    ///in and the name of the embedded resource
    /// <remarks>
    /// Examples:
    /// TNamespaceProvider - MyApp.Models.MyModel
    /// resourceName - table.sql (a file in Models folder)
    /// we know require references to both, it allows us to call resource item as
    /// typeof(MyModel).assembly.getManifestResourceStream(typeof(MyModel),"table.sql");
    /// </remarks>
    /// </summary>
    public sealed class EmbeddedResourceKey<TNamespaceProvider> : EmbeddedResourceKey
    {
        public EmbeddedResourceKey(string resourceName) : base(
            resourceName,
            typeof(TNamespaceProvider))
        {
        }
    }
}
