// Stand-in for RSM's utility libraries (Melmedex.Rsm.Utilities*, Melmedex.Rsm.GeneralUtilities): the members
// the testing clients call, written from how they call them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Read-only view of a dictionary.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }

    /// <summary>
    /// Argument list parsed from one string: the items are separated by white space.
    /// </summary>
    public class ConvertibleList : List<string>
    {
        public ConvertibleList(string value)
            : base((value ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
        }
    }

    public static class PathHelper
    {
        /// <summary>
        /// Combines the parts that are not null, like Path.Combine.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            return Path.Combine(parts.Where(p => p != null).ToArray());
        }

        /// <summary>
        /// Combines the parts that are not null, with '/' separators when asked.
        /// </summary>
        public static string Combine(bool forwardSlashes, params string[] parts)
        {
            string combined = Combine(parts);
            return forwardSlashes ? combined.Replace('\\', '/') : combined;
        }

        public static string ExpandEnvironmentVariables(string path)
        {
            return Environment.ExpandEnvironmentVariables(path);
        }
    }

    public static class FileUtilities
    {
        /// <summary>
        /// Writes a file of the given content, repeated and cut to exactly <paramref name="size"/> bytes when
        /// the size is larger (random bytes when binary), creating its folder.
        /// </summary>
        public static void CreateTestFile(string path, string content, long size, bool binary = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            byte[] chunk = System.Text.Encoding.UTF8.GetBytes(content);
            if (binary)
            {
                chunk = new byte[64 * 1024];
                new Random().NextBytes(chunk);
            }
            long total = Math.Max(size, binary ? size : chunk.Length);
            using (FileStream stream = File.Create(path))
            {
                for (long written = 0; written < total && chunk.Length > 0; written += chunk.Length)
                {
                    stream.Write(chunk, 0, (int)Math.Min(chunk.Length, total - written));
                }
            }
        }
    }
}

namespace Melmedex.Rsm.Utilities.Locale
{
    /// <summary>
    /// Formats messages for the system; with no arguments the text is returned as it is.
    /// </summary>
    public static class SystemMessage
    {
        public static string Format(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>
    /// Formats messages for the user; with no arguments the text is returned as it is.
    /// </summary>
    public static class Message
    {
        public static string Format(string format, params object[] args)
        {
            return SystemMessage.Format(format, args);
        }
    }
}

namespace Melmedex.Rsm.Utilities.ApplicationConfiguration
{
    public static class AppSettingsConfiguration
    {
        /// <summary>
        /// The client's settings: each is read from the environment variable of the same name.
        /// </summary>
        public static AppSettings ClientSettings { get; } = new AppSettings();
    }

    public class AppSettings
    {
        /// <summary>
        /// Gets the setting, or the default when it is not set or can't be read as a <typeparamref name="T"/>.
        /// </summary>
        public T TryGet<T>(string key, T defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(key);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}

namespace Melmedex.Rsm.GeneralUtilities
{
    public static class ApplicationConfiguration
    {
        /// <summary>
        /// Name of the variable that holds the install root (RSM/Config/tools/linux/mocksolver is below it).
        /// </summary>
        public const string AwpRootEnvironmentVariableName = "AWP_ROOT";

        /// <summary>
        /// Folder of the RSM xml files: setting RsmXmlDirectoryPath, else xml/ beside the program.
        /// </summary>
        public static string RsmXmlDirectoryPath =>
            AppSettingsConfiguration.ClientSettings.TryGet("RsmXmlDirectoryPath", Path.Combine(AppContext.BaseDirectory, "xml"));

        public static string UserTempDirectory => Path.GetTempPath();

        /// <summary>
        /// The install root: the variable when it is set, else the stand-in's own, where the mock solver is built.
        /// </summary>
        internal static string InstallRoot =>
            Environment.GetEnvironmentVariable(AwpRootEnvironmentVariableName)
            ?? typeof(ApplicationConfiguration).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "InstallRoot").Value;

        /// <summary>
        /// Where jobs and storages get their folders: setting RsmStagingDirectory, else a folder in temp.
        /// </summary>
        internal static string StagingRoot =>
            AppSettingsConfiguration.ClientSettings.TryGet("RsmStagingDirectory", Path.Combine(Path.GetTempPath(), "rsm-standin"));
    }

    public static class DisplayExtensions
    {
        public static IEnumerable<string> GetAllExceptionMessages(this Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                yield return e.Message;
            }
        }

        public static string ToStringForDisplay(this IEnumerable<string> items)
        {
            return string.Join(" ", items);
        }

        public static string ToDelimitedString(this IEnumerable<string> items)
        {
            return string.Join(";", items);
        }

        public static string FullExceptionTrace(this Exception exception)
        {
            return exception.ToString();
        }

        public static string ToFullStackTrace(this Exception exception)
        {
            return exception.ToString();
        }
    }
}
