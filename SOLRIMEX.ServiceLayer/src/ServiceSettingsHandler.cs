/*
 * Holds the current service settings, starting with zeros shown as zeros and polling off.
 * SetSettings swaps in a whole new settings object.
 */
namespace SOLRIMEX.ServiceLayer
{
    public class ServiceSettingsHandler : IServiceSettingsHandler
    {
        private ServiceSettings _serviceSettings;

        public ServiceSettingsHandler()
        {
            // Default setting, first send 0 values
            _serviceSettings = new ServiceSettings(false, 0);
        }

        public void SetSettings(ServiceSettings serviceSettings)
        {
            _serviceSettings = serviceSettings;
        }

        public ServiceSettings GetSettings()
        {
            return _serviceSettings;
        }
    }
}
