using Melmedex.Rsm.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// This class is used to create and delete file directories and file name variations during job testing.  Any method that handles filenames
    /// will use the same strings for normal, progress and failure files so when we check for nulls this logic will break, proceed with caution if you modify this
    /// </summary>
    public class TestFileHandler
    {
        #region Constructor
        /// <summary>
        /// Default Constructor
        /// </summary>
        public TestFileHandler()
        {
            // With no arguments the handler creates one small file and no medium or large files,
            // with no name flags and automatic filtering.
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(new Dictionary<TestJobFileSize, int> { { TestJobFileSize.Small, 1 }, { TestJobFileSize.Medium, 0 }, { TestJobFileSize.Large, 0 } });
            OtherFlags = TestJobFileCreationFlags.None;
            Filtering = TestJobFileFiltering.Automatic;
        }

        /// <summary>
        /// This is a generic constructor for cases where most create file options want an associated size
        /// </summary>
        /// <param name="size"></param>
        /// <param name="testJobFileFlags"></param>
        /// <param name="filtering"></param>
        public TestFileHandler(TestJobFileSize size, TestJobFileCreationFlags testJobFileFlags, TestJobFileFiltering filtering)
        {
            // Exactly one size gets a count of 1 and the others 0. A size value outside Small,
            // Medium and Large leaves all three counts at 0, so no files are created.
            var newDict = new Dictionary<TestJobFileSize, int> { { TestJobFileSize.Small, (size == TestJobFileSize.Small) ? 1 : 0 }, { TestJobFileSize.Medium, (size == TestJobFileSize.Medium) ? 1 : 0 }, { TestJobFileSize.Large, (size == TestJobFileSize.Large) ? 1 : 0 } };
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(newDict);
            OtherFlags = testJobFileFlags;
            Filtering = filtering;
        }

        /// <summary>
        /// This is a more customized overload to set the number of each file to create 
        /// </summary>
        /// <param name="numberSmallFiles"></param>
        /// <param name="numberMediumFiles"></param>
        /// <param name="numberLargeFiles"></param>
        /// <param name="testJobFileFlags"></param>
        /// <param name="filtering"></param>
        public TestFileHandler(int numberSmallFiles, int numberMediumFiles, int numberLargeFiles, TestJobFileCreationFlags testJobFileFlags, TestJobFileFiltering filtering)
        {
            // Counts are stored exactly as passed. A count of 0 means no files of that size are
            // created.
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(new Dictionary<TestJobFileSize, int> { { TestJobFileSize.Small, numberSmallFiles }, { TestJobFileSize.Medium, numberMediumFiles }, { TestJobFileSize.Large, numberLargeFiles } });
            OtherFlags = testJobFileFlags;
            Filtering = filtering;
        }
        #endregion

        #region Constants
        /// <summary>
        /// The order matters: AllSpecialCharacters joins these characters in this sequence to build
        /// the inserted text. '.' is in the list, and the capitalization loop in
        /// MangleBaseNameWithOptions treats it as the start of the extension.
        /// </summary>
        private static readonly char[] SupportedSpecialCharactersInFiles = new[] { '!', '@', '#', '$', '%', '^', '&', '(', ')', '_', '+', '-', '=', '{', '}', '[', ']', ';', ',', '.' };
        public const string ProgressFilesTag = "progress";
        public const string CancelFilesTag = "cancel";
        public const string NormalFilesTag = "normal";
        public const string FailureFilesTag = "failure";
        public const string ExcludedFilesTag = "exclude";
        private const char ExtensionDelimiter = '.';
        #endregion

        #region TestFileHandler Properties
        /// <summary>
        /// This is a bit value of all the flags that track how to create files.  Keys come from TestJobCreateFileValues
        /// </summary>
        public TestJobFileCreationFlags OtherFlags { get; private set; }

        /// <summary>
        /// This is a dictionary of TestJobFileSize (small, medium, large) as the key and value being the number of files to create.  If you
        /// want the files of a size to not be created set it to 0 in this dictionary
        /// </summary>
        public ReadOnlyDictionary<TestJobFileSize, int> FileDictionary { get; private set; }

        /// <summary>
        /// This is the way to filter the globs to request for file transfer.  "Automatic" matches what the internal clients/ui do, "Explicit" will specifically call out
        /// each file, and GlobMatch will match the input and output but create glob matches with wildcard characters that will be expanded on the cluster side
        /// </summary>
        public TestJobFileFiltering Filtering { get; private set; }

        /// <summary>
        /// This is used to generate filenames/directories with special characters in testing, so we join each special character in the 
        /// order they are currently listed (it is possible that the order they are listed in could matter) into a string and return it
        /// </summary>
        public static string AllSpecialCharacters
        {
            get
            {
                // The string is rebuilt on every read and always has the same contents in the same
                // order.
                return SupportedSpecialCharactersInFiles.Aggregate(string.Empty, (current, c) => current + c);
            }
        }
        #endregion

        #region Public Testfilehandler Methods
        /// <summary>
        /// Returns the correct glob based on our current Filtering option and the given file
        /// </summary>
        /// <param name="subdirectory"></param>
        /// <param name="fileName"></param>
        /// <param name="allowAutoBlank"></param>
        /// <returns></returns>
        public string GetGlobFromName(string subdirectory, string fileName, bool allowAutoBlank)
        {
            switch (Filtering)
            {
                case TestJobFileFiltering.Automatic:
                    // In automatic mode a caller can ask for a blank glob. The empty string then
                    // stands for "request nothing explicitly" rather than naming the file.
                    if (allowAutoBlank)
                        return string.Empty;
                    return !string.IsNullOrWhiteSpace(subdirectory) ? PathHelper.Combine(true, subdirectory, fileName) : fileName;
                case TestJobFileFiltering.Explicit:
                    return !string.IsNullOrWhiteSpace(subdirectory) ? PathHelper.Combine(true, subdirectory, fileName) : fileName;
                case TestJobFileFiltering.GlobMatch:
                    // The extension starts at the first '.', so "a.tar.gz" gives "*.tar.gz" and
                    // "run.out" gives "*.out". A name that starts with '.' keeps its whole name
                    // after the '*'.
                    var fileExtension = fileName.Contains(ExtensionDelimiter) ? fileName.Substring(fileName.IndexOf(ExtensionDelimiter)) : null;
                    if (fileExtension != null)
                    {
                        var glob = "*" + fileExtension;
                        return !string.IsNullOrWhiteSpace(subdirectory) ? PathHelper.Combine(true, subdirectory, glob) : glob;
                    }
                    // With no extension, each character becomes one '?', so the glob only matches
                    // names of the same length. For example, "data" becomes "????".
                    var globLength = fileName.Aggregate(string.Empty, (current, c) => current + "?");
                    return !string.IsNullOrWhiteSpace(subdirectory) ? PathHelper.Combine(true, subdirectory, globLength) : globLength;
                default:
                    // Any value outside the three defined filtering options ends up here.
                    throw new InvalidOperationException("Bad Filtering Option?");
            }
        }

        /// <summary>
        /// Updates the given base file name using the flags set in the TestFileHandler object to determine what the file name looks
        /// like and equates to when we want to handle those files
        /// </summary>
        /// <param name="baseFileName"></param>
        /// <param name="subdirectory"></param>
        /// <returns></returns>
        public string MangleBaseNameWithOptions(string baseFileName, string subdirectory = null)
        {
            var returnName = baseFileName;
            // Characters at odd positions are upper-cased and characters at even positions are
            // kept as they are. Positions count every character, including special ones, which are
            // copied unchanged. For example, "abcd.txt" becomes "aBcD.txt".
            if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasCapitalization))
            {
                returnName = string.Empty;
                for (var i = 0; i < baseFileName.Length; i++)
                {
                    if (SupportedSpecialCharactersInFiles.Contains(baseFileName[i]))
                    {
                        returnName += baseFileName[i];
                        // The first '.' ends the loop. The rest of the name is copied untouched,
                        // so the extension is never re-cased.
                        if (baseFileName[i] == '.')
                        {
                            // do not capitalize any of the last characters if we are hitting the extension
                            if (baseFileName.Length > i + 1)
                                returnName += baseFileName.Substring(i + 1);
                            break;
                        }
                        continue;
                    }
                    returnName += i % 2 == 0 ? baseFileName[i].ToString() : baseFileName[i].ToString().ToUpperInvariant();
                }
            }
            // Spaces and special characters go into the middle of the part before the first '.'.
            // The extension is left alone.
            if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpaces) || OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpecialCharacters))
            {
                var delimitedString = new[] { returnName };
                // The check runs on baseFileName, but the split runs on the possibly re-cased
                // returnName. Re-casing never adds or removes a '.', so both agree. A split count
                // of 2 keeps later dots inside the extension.
                if (baseFileName.Contains(ExtensionDelimiter))
                    delimitedString = returnName.Split(new[] { ExtensionDelimiter }, 2);
                // The insert point is computed once. When both flags are set, the special
                // characters land in front of the space. For example, "abcd" becomes "ab" +
                // AllSpecialCharacters + " cd".
                var insertPoint = delimitedString[0].Length / 2;
                if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpaces))
                    delimitedString[0] = delimitedString[0].Insert(insertPoint, " ");
                if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpecialCharacters))
                    delimitedString[0] = delimitedString[0].Insert(insertPoint, AllSpecialCharacters);
                returnName = delimitedString.Length > 1 ? delimitedString[0] + ExtensionDelimiter + delimitedString[1] : delimitedString[0];
            }
            return !string.IsNullOrWhiteSpace(subdirectory) ? PathHelper.Combine(true, subdirectory, returnName) : returnName;
        }

        #endregion
    }
}
