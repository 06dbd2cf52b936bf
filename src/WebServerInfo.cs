/*
 * Holds the details of one detected web server, with text fields defaulting to empty strings and
 * an empty log list.
 */
using System;
using System.Collections.Generic;

namespace WinFwView
{
    // Detected web server.
    public sealed class WebServerInfo
    {
        public string Kind = "";
        public string Version = "";
        public bool Running;
        public string Exe = "";
        public string Service = "";
        public string Config = "";
        public List<string> Logs = new List<string>();
        public string Hint = "";

        /// <summary>
        /// Kind "X" with Version "1.2" gives "X 1.2"; an empty Version gives Kind alone.
        /// </summary>
        public string Title { get { return Kind + (Version.Length > 0 ? " " + Version : ""); } }
    }
}
