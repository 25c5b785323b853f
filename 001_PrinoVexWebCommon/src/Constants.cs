/*
 * Static lookup data: workload option names grouped into user, group, team and site sets, a map
 * from parent workloads to the workloads nested under them, and a regex that matches characters
 * not allowed in file names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace PrinoVex.Web.Common
{
    public class Constants
    {
        public static readonly string[] UserWorkLoadOptions = new string[] { "User", "UserCreation", "Email", "Document", "Calendar", "Contact", "Category", "Task" };

        public static readonly string[] GroupWorkLoadOptions = new string[] { "Group", "GroupCreation", "GroupMember" };
       
        public static readonly string[] TeamWorkLoadOptions = new string[] { "TeamCreation", "TeamChannel", "TeamChannelMessage", "TeamChannelFile" };
        
        public static readonly string[] SiteWorkLoadOptions = new string[] { "Site", "SiteDocumentLibrary", "SiteDocumentLibraryFile", "SiteGenericList", "SiteGenericListItem" };

        /// <summary>
        /// Keys and values are names taken from the site and team arrays above, so the two lists
        /// must be kept in step.
        /// </summary>
        public static readonly Dictionary<string, List<string>> NestedWorkLoad = new Dictionary<string, List<string>>(){
        {"SiteDocumentLibrary", new List<string> { "SiteDocumentLibraryFile" }},
        {"SiteGenericList", new List<string> { "SiteGenericListItem" }},
        {"TeamChannel", new List<string> { "TeamChannelMessage", "TeamChannelFile" }}
        };
        
        public static string[] WorkLoadOptionsProps
        {
            get
            {
                // Builds a new 20-element array on every read, in the order user, group, team,
                // then site.
                return UserWorkLoadOptions.Concat(GroupWorkLoadOptions).Concat(TeamWorkLoadOptions).Concat(SiteWorkLoadOptions).ToArray();
            }
        }
        /// <summary>
        /// Escapes the platform's invalid file name characters into one character class, so each
        /// match is a single forbidden character.
        /// </summary>
        public static readonly Regex InvalidFileNameChars = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
