using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace WillowMedia.Common.TaskRunner
{
    public class TaskRunnerConfigurationHelper
    {
        /// <summary>
        /// Reads a task file with camelCase keys; an empty file gives an empty configuration, and
        /// bad YAML or an unknown key throws.
        /// </summary>
        public virtual TaskRunnerConfiguration FromYaml(FileInfo file)
        {
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            using (var reader = file.OpenText())
            {
                return deserializer.Deserialize<TaskRunnerConfiguration>(reader) ?? new TaskRunnerConfiguration();
            }
        }
    }
}
