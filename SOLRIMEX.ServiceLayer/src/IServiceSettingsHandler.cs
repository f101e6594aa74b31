/*
 * Contract for storing and reading back the service settings.
 */
namespace SOLRIMEX.ServiceLayer
{
    public interface IServiceSettingsHandler
    {
        void SetSettings(ServiceSettings serviceSettings);
        ServiceSettings GetSettings();
    }
}
