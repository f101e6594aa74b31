using IDataAccessLayer;
using IDataAccessLayer.Metadata;

namespace SOLRIMEX.DataAccessLayer.Metadata
{
    /// <exclude />
    public interface ICacheMetadata
    {
        /// <exclude />
        MetadataResult GetMetadata();

        /// <exclude />
        SpotMetadataResult GetSpotMetadata();

        /// <exclude />
        FundaMetadataResult GetFundaMetadata();

        /// <exclude />
        MetadataResult GetMetadataForExpiredSymbols();

        /// <exclude />
        void ClearCache();

        /// <exclude />
        FundaPropertyResult GetFundaProperties();
    }
}
