// Compile stand-in for the Telerik persistence framework (namespaces Telerik.Windows.Persistence
// and .Services) with which the contract picker saves and restores its grid layouts. No layout is
// kept: Save gives an empty stream and Load reads nothing, so the grids start from their default
// layout.
using System;
using System.IO;

namespace Telerik.Windows.Persistence
{
    public class PersistenceManager
    {
        public Stream Save(object obj)
        {
            return new MemoryStream();
        }

        public void Load(object obj, Stream stream)
        {
        }
    }
}

namespace Telerik.Windows.Persistence.Services
{
    public interface IPersistenceProvider
    {
    }

    /// <summary>
    /// Gives the properties to store for an object, their values, and puts stored values back.
    /// </summary>
    public interface ICustomPropertyProvider : IPersistenceProvider
    {
        CustomPropertyInfo[] GetCustomProperties();
        void InitializeObject(object context);
        object InitializeValue(CustomPropertyInfo customPropertyInfo, object context);
        object ProvideValue(CustomPropertyInfo customPropertyInfo, object context);
        void RestoreValue(CustomPropertyInfo customPropertyInfo, object context, object value);
    }

    public class CustomPropertyInfo
    {
        public CustomPropertyInfo(string name, Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; }
        public Type PropertyType { get; }
    }

    public static class ServiceProvider
    {
        public static void RegisterPersistenceProvider<T>(Type type, IPersistenceProvider provider) where T : IPersistenceProvider
        {
        }
    }
}
