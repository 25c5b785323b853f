using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace PrinoVex.Web.Common
{
    public static class NamingConvention
    {
        /// <summary>
        /// Get created name according to the 
        /// provided format Or return null
        /// </summary>
        /// <param name="NamingConventionModel">Provide Values</param>
        /// <param name="FileNameFormat">Provide SecuenceOfFormat</param>
        /// <returns>Returns a formated name on valid derivation</returns>
        public static string PrepareName(NamingConventionModel NamingConventionModel, string[] FileNameFormat)
        {
            string FormatName = null;
            string format;
            foreach (string item in FileNameFormat)
            {
                format = null;
                switch (item)
                {
                    case "Subject":
                        format = NamingConventionModel.Subject;
                        break;
                    case "DD":
                        // Date parts are not zero-padded and use the value's own time kind, so
                        // 09:05 gives "9" and "5".
                        format = NamingConventionModel.DateTimeValue.Day.ToString();
                        break;
                    case "MM":
                        format = NamingConventionModel.DateTimeValue.Month.ToString();
                        break;
                    case "YYYY":
                        format = NamingConventionModel.DateTimeValue.Year.ToString();
                        break;
                    case "hh":
                        format = NamingConventionModel.DateTimeValue.Hour.ToString();
                        break;
                    case "mm":
                        format = NamingConventionModel.DateTimeValue.Minute.ToString();
                        break;
                    case "ss":
                        format = NamingConventionModel.DateTimeValue.Second.ToString();
                        break;
                    case "From":
                        format = NamingConventionModel.From;
                        break;
                    case "CC":
                        format = NamingConventionModel.CC;
                        break;
                    case "TO":
                        format = NamingConventionModel.TO;
                        break;
                    case "MD5":
                        format = NamingConventionModel.MD5;
                        break;
                    default:
                        break;
                }

                // Keeps every token's slot in the name so positions stay fixed even when data is
                // missing.
                format = string.IsNullOrEmpty(format) ? "[null]" : format;
                if (FormatName == null)
                {
                    FormatName = format;
                }
                else
                {
                    FormatName = FormatName + "_" + format;
                }

            }
            return FormatName;
        }

        /// <summary>
        /// Get a MD5 hash
        /// </summary>
        /// <param name="Content">Content For Which To Generate MD5 HASH</param>
        /// <returns>A MD5 Hash Value</returns>
        public static string GetMD5(string Content)
        {
            String MD5Hash = "";
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(Content);
                MD5Hash = BitConverter.ToString(md5.ComputeHash(inputBytes)).Replace("-", String.Empty);
            }
            return MD5Hash;
        }
    }

    public class NamingConventionModel
    {
        /// <summary>
        /// Gets or sets em subject.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets em datetime.
        /// </summary>
        public DateTime DateTimeValue { get; set; }

        /// <summary>
        /// Gets or sets em from.
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Gets or sets the md5
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// Gets or sets to
        /// </summary>
        public string TO { get; set; }

        /// <summary>
        /// Gets or sets Cc
        /// </summary>
        public string CC { get; set; }
    }
}
