/*
 * Client calls that each build a fresh WCF channel factory for the host in UpdateManager's
 * settings, run one service operation and then drop the factory. Nothing is cached between calls,
 * so a change to ServicesHost takes effect on the next call.
 */
using System;
using System.ServiceModel;
using CyviNo.SystemDeployServiceClient;

namespace CyviNo.Updater
{
    /// <summary>
    /// Client of the vendor's SystemDeployService web service at the updater's ServicesHost.
    /// </summary>
    public class UpdaterService
    {
        #region Types

        public enum UDBType
        {
            Exe
        }

        public enum ProductType
        {
            CALVENIX5
        }

        #endregion

        #region Public Members

        public static UpdaterService Instance { get; } = new UpdaterService();

        #endregion

        #region Public

        public string GetUdbVersion(UDBType udbType, ProductType product, string version, string licenseKey)
        {
            // Enum values go over as their names, e.g. UDBType.Exe becomes "Exe" and
            // ProductType.CALVENIX5 becomes "CALVENIX5".
            return Call(service => service.GetUdbVersion(udbType.ToString(), product.ToString(), version));
        }

        public string GetUdbUrl(UDBType udbType, ProductType product, string version, string licenseKey)
        {
            return Call(service => service.GetUdbUrl(udbType.ToString(), product.ToString(), version));
        }

        #endregion

        #region Private

        private static T Call<T>(Func<ISystemDeployService, T> call)
        {
            // A null ServicesHost throws NullReferenceException at StartsWith below.
            string host = UpdateManager.Instance.Settings.ServicesHost;
            // Transport security is used only when the host starts with "https" in any letter
            // case; any other host gets plain HTTP with no security.
            BasicHttpBinding binding = new BasicHttpBinding(host.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            ChannelFactory<ISystemDeployService> factory = new ChannelFactory<ISystemDeployService>(binding, new EndpointAddress(host));
            try
            {
                // Runs inside try so the factory is dropped even when the call throws; the result
                // is taken before finally runs.
                return call(factory.CreateChannel());
            }
            finally
            {
                // Abort drops the factory at once, without a graceful close, together with the
                // channel it created.
                factory.Abort();
            }
        }

        #endregion
    }
}
