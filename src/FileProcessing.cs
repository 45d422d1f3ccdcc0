/*
 * Cleans a string so it can be used as a file name or folder path. It splits the string on
 * characters the platform rejects and joins the pieces that remain with underscores, so a run of
 * bad characters becomes a single "_". It then trims dots and spaces from both ends.
 */
using System.IO;

namespace Trunking_Recorder
{
    internal class FileProcessing
    {
        private static char[] InvalidFolderChar = Path.GetInvalidPathChars();
        private static char[] ExtendedInvalidFolderChar = new char[] { ':', '*', '?', '/' };
        private static char[] InvalidFileChar = Path.GetInvalidFileNameChars();

        //Filter out any invalid filename characters
        public static string FilterFilename(string filename)
        {
            if (filename != null)
            {
                // Empty pieces are dropped, so "a//b" becomes "a_b", and a leading or trailing '/'
                // disappears instead of turning into "_".
                return string.Join("_", filename.Split(InvalidFileChar, System.StringSplitOptions.RemoveEmptyEntries))
                    .Trim(new char[] { '.', ' ' });
            }
            // A null name yields an empty string rather than throwing.
            return "";
        }

        //Filter out any invalid folder characters
        public static string FilterFolderPath(string folder, bool extended)
        {

            folder = string.Join("_", folder.Split(InvalidFolderChar, System.StringSplitOptions.RemoveEmptyEntries))
                    .Trim(new char[] { '.', ' ' });

            //we need to filter out some extended characters
            if (extended)
            {
                // The extended pass runs on the base pass's result and also turns ':', '*', '?'
                // and '/' into "_", so "a:b" becomes "a_b".
                folder = string.Join("_", folder.Split(ExtendedInvalidFolderChar, System.StringSplitOptions.RemoveEmptyEntries))
                        .Trim(new char[] { '.', ' ' });
            }

            return folder;
        }

        //Filter out any invalid folder characters
        public static string FilterFolderPath(string folder)
        {
           
                folder = string.Join("_", folder.Split(InvalidFolderChar, System.StringSplitOptions.RemoveEmptyEntries))
                        .Trim(new char[] { '.', ' ' });
 
                return folder;
            
        }
    }
}
