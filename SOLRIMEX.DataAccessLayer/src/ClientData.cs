/*
 * Plain settable holder of the client machine's details for IClientData, with no logic of its own.
 */
using IDataAccessLayer;

namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public class ClientData : IClientData
    {
        public string SolrimexVersion { get; set; }
        public string OS { get; set; }
        public bool Is64bit { get; set; }
        public string ExcelVersion { get; set; }
    }
}
