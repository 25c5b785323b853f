using Newtonsoft.Json;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// DominoIP is necessary for Domino connection and it should be IP for setting credential pupose
    /// FolderPath is the folder path information
    /// </summary>
    public class Domino    {

        /// <summary>
        /// DominoIP is necessary for Domino connection and it should be IP for setting credential pupose
        /// </summary>
        [JsonProperty]
        public string DominoIP { get; set; }

        /// <summary>
        ///  FolderPath is the folder path information
        /// </summary>
        [JsonProperty]
        public string FilePath { get; set; }

        /// <summary>
        /// Base Constructor
        /// </summary>
        public Domino()
        {            
        }
    }
}
