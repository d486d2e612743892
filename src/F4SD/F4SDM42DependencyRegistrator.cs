using System;
using System.Web.Http;
using System.Web.Http.Description;
using Matrix42.Hosting.Contracts;
using LORDALIX.Logging;

namespace LORDALIX.F4SD
{
    /// <summary>
    /// Matrix42 dependency registration for F4SD WebApi.
    /// Registers a fallback System.Web.Http.Description.IApiExplorer
    /// when the resolver does not provide one.
    /// </summary>
    public class F4SDM42DependencyRegistrator : IDependencyRegistrator
    {
        /// <summary>
        /// Throws ArgumentNullException for a null container or resolver before any registration
        /// happens.
        /// </summary>
        public void Register(IDependencyContainer container, IDependencyResolver resolver)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (resolver == null)
            {
                throw new ArgumentNullException("resolver");
            }

            try
            {
                // Any non-null result means a host or earlier registrator supplied an explorer,
                // which must not be replaced.
                if (resolver.TryGet(typeof(IApiExplorer)) != null)
                {
                    return;
                }
            }
            catch
            {
                // If TryGet throws during early startup, we still register our fallback.
            }

            // The configuration is built only to satisfy the ApiExplorer constructor and is not
            // registered, so the explorer describes no routes of the real host.
            HttpConfiguration dummyConfiguration = new HttpConfiguration();
            ApiExplorer apiExplorer = new ApiExplorer(dummyConfiguration);

            container.RegisterInstance(typeof(IApiExplorer), apiExplorer);

            cLogManager.LogEntry(
                "Registered System.Web.Http.Description.IApiExplorer for Matrix42 sandbox host.",
                LogLevels.Info);
        }
    }
}
