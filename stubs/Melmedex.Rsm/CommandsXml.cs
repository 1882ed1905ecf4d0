// Stand-in for RSM's commands.xml support. The xml format is the stand-in's own:
// <commands name=".." synchronous=".." cores="1" redirect="..">
//   <application platforms="linx64">path</application>   (no platforms: every platform)
//   <argument platforms="linx64">text</argument>           (the arguments are joined by spaces)
//   <variable name=".." value=".." />
// </commands>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.CommandsXml
{
    public enum SynchronousExecution
    {
        Disabled,
        Synchronous
    }

    public enum Redirect
    {
        NoRedirect
    }

    /// <summary>
    /// An application path, for the given platforms (winx64, linx64) or, with none, for every platform.
    /// </summary>
    public class Application
    {
        public Application(string path, List<string> appendPlatforms = null)
        {
            Path = path;
            Platforms = appendPlatforms ?? new List<string>();
        }

        public string Path { get; }

        public List<string> Platforms { get; }
    }

    /// <summary>
    /// An argument, for the given platforms or, with none, for every platform.
    /// </summary>
    public class Argument
    {
        public Argument(string value, List<string> appendPlatforms = null)
        {
            Value = value;
            Platforms = appendPlatforms ?? new List<string>();
        }

        public string Value { get; }

        public List<string> Platforms { get; }
    }

    public class EnvironmentVariable
    {
        public EnvironmentVariable(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class CommandsXmlFile
    {
        private readonly XElement _xml;

        public CommandsXmlFile(string name, SynchronousExecution synchronousExecution, int cores, Redirect redirect,
            List<Application> applications, List<Argument> arguments, List<EnvironmentVariable> environmentVariables)
        {
            _xml = new XElement("commands",
                new XAttribute("name", name),
                new XAttribute("synchronous", synchronousExecution),
                new XAttribute("cores", cores),
                new XAttribute("redirect", redirect),
                applications.Select(a => Element("application", a.Path, a.Platforms)),
                arguments.Select(a => Element("argument", a.Value, a.Platforms)),
                environmentVariables.Select(v => new XElement("variable", new XAttribute("name", v.Name), new XAttribute("value", v.Value))));
        }

        /// <summary>
        /// Saves the file in the folder, creating the folder.
        /// </summary>
        public void SaveToDirectory(string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            _xml.Save(System.IO.Path.Combine(directory, fileName));
        }

        private static XElement Element(string name, string value, List<string> platforms)
        {
            var element = new XElement(name, value);
            if (platforms.Any())
            {
                element.Add(new XAttribute("platforms", string.Join(" ", platforms)));
            }
            return element;
        }
    }

    public static class CommandsXmlUtilities
    {
        /// <summary>
        /// Reads a commands.xml: its command for each platform, its resources and its environment variables.
        /// </summary>
        public static Tuple<ApplicationCollectionDefinition, JobResourceDefinition, Dictionary<string, string>> ReadCommandsXmlFile(string path)
        {
            XElement xml = XElement.Load(path);
            var command = new ApplicationDefinition
            {
                Name = (string)xml.Attribute("name"),
                WindowsApplication = ForPlatform(xml, "application", "winx64").FirstOrDefault(),
                WindowsArguments = string.Join(" ", ForPlatform(xml, "argument", "winx64")),
                LinuxApplication = ForPlatform(xml, "application", "linx64").FirstOrDefault(),
                LinuxArguments = string.Join(" ", ForPlatform(xml, "argument", "linx64"))
            };
            int cores = int.Parse((string)xml.Attribute("cores") ?? "1", CultureInfo.InvariantCulture);
            return Tuple.Create(
                new ApplicationCollectionDefinition(new List<ApplicationDefinition> { command }),
                new JobResourceDefinition(cores, false, false, 0),
                xml.Elements("variable").ToDictionary(v => (string)v.Attribute("name"), v => (string)v.Attribute("value")));
        }

        private static IEnumerable<string> ForPlatform(XElement xml, string name, string platform)
        {
            return xml.Elements(name)
                .Where(e => e.Attribute("platforms") == null || ((string)e.Attribute("platforms")).Split(' ').Contains(platform))
                .Select(e => e.Value);
        }
    }
}
