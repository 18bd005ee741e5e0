/*
 * Checks the console process through the shared connector fixture. A ping, sent once short and
 * once padded past one receive buffer, must come back answered by the active profile. A
 * diagnostics run under a pseudo-terminal must print the configuration naming context twice: once
 * through the domain controller and then through the global catalog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in the "connector" collection share one ConnectorFixture instance, and xUnit does not
    /// run them in parallel with each other.
    /// </summary>
    [Collection("connector")]
    public class ConsoleJobTests
    {
        private readonly ConnectorFixture _connector;

        public ConsoleJobTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void Ping_is_answered_by_the_active_connector()
        {
            var reply = _connector.Command("{\"cmd\":\"ping\"}");

            Assert.Equal("ping_rsp", (string)reply["cmd"]);
            Assert.Equal("ok", (string)reply["result"]);
            Assert.Equal("Defined", (string)reply["profile"]);
            // A frame longer than the 1024-byte receive buffer arrives in parts, joined into one command.
            Assert.Equal("ping_rsp", (string)_connector.Command("{\"cmd\":\"ping\",\"pad\":\"" + new string('x', 3000) + "\"}")["cmd"]);
        }

        [Fact]
        public void Diags_prints_the_configuration_naming_context_through_the_DC_and_the_global_catalog()
        {
            // Diags ends with ReadKey, which needs a terminal: script gives it one.
            var output = new StringBuilder();
            // script -q runs quietly, -e returns the child's exit code, and -c runs the command.
            // /dev/null discards script's own typescript copy.
            var diags = new Process
            {
                StartInfo = new ProcessStartInfo("script", "-qec \"./Console /d\" /dev/null")
                {
                    WorkingDirectory = ConnectorFixture.ConsoleFolder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            // Output events arrive on another thread, so every append and every read locks the
            // same builder.
            diags.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            diags.Start();
            diags.BeginOutputReadLine();
            // The key is sent only after "test complete" appears, because that keypress is what
            // ends ReadKey and lets the process exit.
            ConnectorFixture.WaitFor(() => { lock (output) return output.ToString().Contains("test complete"); }, "Console /d", 120);
            diags.StandardInput.Write("x");
            diags.StandardInput.Flush();
            Assert.True(diags.WaitForExit(30000));
            diags.WaitForExit(); // the last output events arrive after the exit

            // Trim strips the carriage return that terminal output adds, so
            // "CreateDirectoryService\r" matches exactly.
            var lines = output.ToString().Split('\n').Select(l => l.Trim()).ToList();
            Assert.Contains(lines, l => l.StartsWith("Version") && l.Contains("1.0.0"));
            // IndexOf needs an exact line and returns -1 when none matches. The check gc > dc also
            // requires the global catalog block to come after the domain controller block.
            var dc = lines.IndexOf("CreateDirectoryService");
            var gc = lines.IndexOf("CreateDirectoryService Global");
            Assert.True(dc >= 0 && gc > dc, output.ToString());
            // The naming context is printed on the line right after each header.
            Assert.Equal("NamingContextDN:CN=Configuration,DC=test,DC=aldanex,DC=lan", lines[dc + 1]);
            Assert.Equal("NamingContextDN:CN=Configuration,DC=test,DC=aldanex,DC=lan", lines[gc + 1]);
        }
    }
}
