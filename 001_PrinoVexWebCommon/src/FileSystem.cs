using Newtonsoft.Json;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// This Folder, and FilePath settings are intended to maintain storage of Source type Filesystem
    /// Usage Instructions
    /// In constructor of class set folderpath, for folder, and set filepath to value that represents destination filesystem in Destinated Connection
    /// set SourceFileSystem.FolderPath to collect folders that shall allowed to contain files in given path
    /// set DestinationFileSystem.FilePath to collect file that shall be written as per settings out into given folder path
    /// Further destination connection shall push file with given name at given folder path
    /// </summary>
    public class FileSystem
    {
        /// <summary>
        /// Folder Path of a Folder that shall be collected or to be created
        /// using native system separator
        /// Example: SourceFileSystem.FolderPath = @"C:\Users\<Login Name>\Desktop"; SourceFileSystem.FolderPath = @"/home/users/<login name>/Desktop";
        /// </summary>
        [JsonProperty]
        public string FolderPath { get; set; }

        /// <summary>
        /// Flag to enable or disable appending sender email address to folder path for olm and other source of email
        /// </summary>
        [JsonProperty]
        public bool FolderBySourceEmail { get; set; }

        /// <summary>
        /// File path of  Folder that shall bee created on folder path or file shall be written to folder path
        /// using native system separator
        /// Example: SourceFileSystem.FolderPath = @"C:\Users\<Login Name>\Desktop"; SourceFileSystem.FolderPath = @"/home/users/<login name>/Desktop";
        /// </summary>
        [JsonProperty]
        public string FilePath { get; set; }

        /// <summary>
        /// For Ganraluse - Max Size of Data Package in Ouput shall be
        /// And For Push Operation Total Size of Package to be pushed at a time
        /// </summary>
        [JsonProperty]
        public int FileSize { get; set; }

        /// <summary>
        /// Base Constructor
        /// </summary>
        public FileSystem()
        {
            // Every path and flag starts at an empty or off value, so a freshly built or partly
            // deserialized settings object never carries null paths.
            FolderPath = string.Empty;
            FolderBySourceEmail = false;
            FilePath = string.Empty;
            // Zero is the starting package size; any meaning for zero, such as no limit, rests
            // with the code that reads this value.
            FileSize = 0;
        }

    }
}
