/*
 * YamlDotNet fills these settings from camelCase keys, so hostname maps to Hostname; Port and Tls
 * stay null when their keys are absent.
 */
using System.Collections.Generic;

namespace WillowMedia.Common.TaskRunner.Common
{
    /// <summary>
    /// The email section of the task file.
    /// </summary>
    public class EmailConfig
    {
        public string Hostname { get; set; }
        public int? Port { get; set; }
        public bool? Tls { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null when the key is absent, unlike the task lists
        /// elsewhere that start empty.
        /// </summary>
        public List<string> To { get; set; }
    }
}
