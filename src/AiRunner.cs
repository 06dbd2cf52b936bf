/*
 * Finds the claude command-line executable and runs one prompt through it in print mode, writing
 * the prompt to standard input and reading a JSON answer from standard output. FindClaude searches
 * the PATH and then a few per-user install folders, and Ask calls it on every question. Ask builds
 * the arguments, including an optional temporary MCP config that limits the tools to one server's,
 * then starts the process with all three streams redirected and waits with a timeout. It reads
 * session_id, is_error and result from the reply, and passes the session back by ref so the next
 * call can resume the chat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WinFwView
{
    /// <summary>
    /// Ask AI through the AI tool installed on this computer: the Claude Code command line
    /// ("claude -p", the prompt on standard input, the answer as JSON with its session id).
    /// With an MCP url the AI may read this computer's Quametix data (read-only tools).
    /// </summary>
    internal static class AiRunner
    {
        /// <summary>The claude command: on the PATH, or where its installers put it; null = not installed.</summary>
        public static string FindClaude()
        {
            // On Windows the command may be a native executable or a batch wrapper, so three names
            // are tried in each folder, in that order.
            bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
            string[] names = win ? new[] { "claude.exe", "claude.cmd", "claude.bat" } : new[] { "claude" };
            // PATH entries come first, so a command on the PATH wins over the install folders
            // appended after them; an unset PATH yields one empty entry.
            var dirs = new List<string>((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dirs.Add(Path.Combine(home, ".local", "bin"));
            dirs.Add(Path.Combine(home, ".claude", "local"));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
            foreach (string d in dirs)
                foreach (string n in names)
                {
                    try
                    {
                        // PATH entries may carry spaces or quotes; an entry with invalid
                        // characters throws here and is skipped by the empty catch.
                        string p = Path.Combine(d.Trim().Trim('"'), n);
                        // An empty entry would make p just the bare name, which File.Exists would
                        // resolve against the current directory, so empty entries are rejected.
                        if (d.Trim().Length > 0 && File.Exists(p)) return p;
                    }
                    catch { }
                }
            return null;
        }

        /// <summary>One question to the local AI. mcpName/mcpUrl: the Quametix MCP server it may use
        /// (null url = none); session continues a chat; userMcp: also the MCP servers the user set up
        /// for Claude Code himself. Returns the answer, or null with err.</summary>
        public static string Ask(string prompt, string mcpName, string mcpUrl, int timeoutSeconds, ref string session, out string err, bool userMcp)
        {
            err = null;
            string exe = FindClaude();
            if (exe == null) { err = "Claude Code (the claude command) is not installed on this computer"; return null; }
            // -p answers once and exits; the JSON output wraps the answer together with the
            // session id and an error flag.
            var args = new StringBuilder("-p --output-format json");
            if (!string.IsNullOrEmpty(session)) args.Append(" --resume " + Quote(session));
            string cfg = null;
            try
            {
                if (!string.IsNullOrEmpty(mcpUrl))
                {
                    // A new Guid in "N" form gives each call its own file, so parallel asks never
                    // share a config; the finally block deletes it.
                    cfg = Path.Combine(Path.GetTempPath(), "quametix-mcp-" + Guid.NewGuid().ToString("N") + ".json");
                    var js = new JavaScriptSerializer();
                    // With mcpName "qx" this writes
                    // {"mcpServers":{"qx":{"type":"http","url":mcpUrl}}} and allows the tools
                    // whose names start with "mcp__qx".
                    File.WriteAllText(cfg, js.Serialize(new Dictionary<string, object> { { "mcpServers", new Dictionary<string, object> {
                        { mcpName, new Dictionary<string, object> { { "type", "http" }, { "url", mcpUrl } } } } } }));
                    args.Append(" --mcp-config " + Quote(cfg) + " --allowedTools " + Quote("mcp__" + mcpName));
                    // Strict mode makes the command ignore every other MCP configuration, leaving
                    // only this server.
                    if (!userMcp) args.Append(" --strict-mcp-config");
                }
                var psi = new ProcessStartInfo(exe, args.ToString())
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                // A batch file cannot be started directly without the shell, so it is wrapped in
                // cmd.exe: /d skips AutoRun commands, and /s strips the outer quotes added around
                // the whole line.
                string ext = Path.GetExtension(exe).ToLowerInvariant();
                if (ext == ".cmd" || ext == ".bat") { psi.FileName = "cmd.exe"; psi.Arguments = "/d /s /c \"" + Quote(exe) + " " + args + "\""; }
                using (Process p = Process.Start(psi))
                {
                    var stderr = new StringBuilder();
                    // Stderr is collected by events and stdout by a task before the prompt is
                    // written, so neither pipe can fill up and stall the child. The lock is needed
                    // because the handler runs on another thread.
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                    p.BeginErrorReadLine();
                    var output = System.Threading.Tasks.Task.Run(() => p.StandardOutput.ReadToEnd());
                    // No BOM, so the prompt starts with its own first character; disposing the
                    // writer closes stdin, which ends the prompt.
                    using (var sw = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)))
                        sw.Write(prompt ?? "");
                    // The wait is never shorter than 10 s: a timeout of 0 or 5 still waits 10 s,
                    // though the message shows the value given.
                    if (!p.WaitForExit(Math.Max(10, timeoutSeconds) * 1000))
                    {
                        try { p.Kill(); } catch { }
                        err = "the AI gave no answer within " + timeoutSeconds + " seconds";
                        return null;
                    }
                    // After the timed wait succeeds, the untimed wait also lets the asynchronous
                    // stderr reading finish.
                    p.WaitForExit();
                    string outText = output.Result.Trim();
                    Dictionary<string, object> r = null;
                    // The serializer's default length limit is far smaller than 64 MB; text that
                    // is not JSON leaves r null.
                    try { r = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.DeserializeObject(outText) as Dictionary<string, object>; } catch { }
                    if (r == null)
                    {
                        // Output that is not JSON but came with exit code 0 is returned as a plain
                        // answer.
                        if (p.ExitCode == 0 && outText.Length > 0) return outText;
                        string e2; lock (stderr) e2 = stderr.ToString().Trim();
                        err = e2.Length > 0 ? e2 : "claude ended with exit code " + p.ExitCode;
                        return null;
                    }
                    object v;
                    // The session is updated even when the answer is an error, so the next call
                    // resumes the same chat.
                    if (r.TryGetValue("session_id", out v) && v != null) session = v.ToString();
                    bool isError = r.TryGetValue("is_error", out v) && v is bool && (bool)v;
                    string result = r.TryGetValue("result", out v) && v != null ? v.ToString() : "";
                    // An empty result counts as a failure; an error result's text becomes err.
                    if (isError || result.Length == 0) { err = result.Length > 0 ? result : "the AI sent no answer"; return null; }
                    return result;
                }
            }
            catch (Exception ex) { err = "claude could not be started: " + ex.Message; return null; }
            finally { if (cfg != null) try { File.Delete(cfg); } catch { } }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any inner quotes; null becomes
        /// "".
        /// </summary>
        static string Quote(string s) { return "\"" + (s ?? "").Replace("\"", "\\\"") + "\""; }
    }
}
