/*
 * Runs Host.dll as a child process on a new temporary data folder, sends it tap/type/wait commands
 * on standard input and reads its text screens from standard output. The first run writes the
 * fixed part of the script at once. It then reads output until the agenda's menu entry appears,
 * taps it, reads until the SignOut entry appears, and sends the rest. A second start with the same
 * start info only quits, to read back a setting kept by the first run. The screen text gathered in
 * the first run is checked at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>
    /// The login from a fresh install through App as the host program starts it (its own process: the core
    /// allows one start per process), typed on the host's text screen: profile, environment,
    /// login, download, agenda, sign out from the side drawer and log in again.
    /// </summary>
    public class LoginJobTests : IClassFixture<LnServerFixture>
    {
        private readonly LnServerFixture _server;

        public LoginJobTests(LnServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void RightPasscodeReachesTheAgendaBeforeAndAfterSignOutWhileAWrongOneAndAnEmptyEnvironmentAreRefused()
        {
            // The folder gets a GUID in "N" format (32 hex digits, no dashes), so the first start
            // sees no data, and the second start reuses what the first one wrote.
            var folder = Path.Combine(Path.GetTempPath(), "LoginJobTests-" + Guid.NewGuid().ToString("N"));
            // The trailing empty string makes the joined script end in "\n", so its last command
            // is a complete line. The environment's save is tapped once with the fields empty to
            // draw the empty-field message. The fields are then filled, with the server field set
            // to the fixture's base URL. The passcode 9999 draws the wrong-passcode message before
            // 1234 is entered.
            var commands = string.Join("\n",
                "tap 3", "wait {Add}", "tap 1", "wait NewProfileName",
                "type 1 Engineer", "tap 3", "type 4 1234", "type 5 1234", "tap 6", "wait WebUIServerURL",
                "tap 7", "wait ValidationFieldCannotBeEmpty", "tap 1",
                "type 1 standin", "type 2 " + _server.BaseUrl, "type 3 standin", "type 4 100", "type 5 engineer", "type 6 service1", "tap 7",
                "wait > Engineer", "back", "wait (Login)",
                "type 2 9999", "tap 3", "wait IncorrectProfilePassword", "tap 1",
                "type 2 1234", "tap 3", "wait (Download)", "tap 5", "wait SO0000003", "");
            // Redirecting both streams requires UseShellExecute to be false. The same start info
            // serves both starts below.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Host.dll is looked up next to the test assembly, and "--data" hands the host the
            // temporary folder.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(folder);

            string screens;
            using (var host = Process.Start(start))
            {
                // Nothing waits here between writes; the script's own wait lines are all that pace
                // it against the screens.
                host.StandardInput.Write(commands);
                host.StandardInput.Flush();
                // The drawer's menu item follows the agenda's rows, and its SignOut the modules:
                // their numbers are read off the screen.
                var shown = new System.Text.StringBuilder();
                // Reads output line by line and copies every line into shown, so lines consumed
                // here still reach the final asserts. Returns the first space-separated token of
                // the first line the predicate accepts: "  12  {menu}" gives "12". If output ends
                // first, it returns null.
                string NumberOf(Func<string, bool> isItem)
                {
                    string line;
                    while ((line = host.StandardOutput.ReadLine()) != null)
                    {
                        shown.Append(line).Append('\n');
                        if (isItem(line))
                        {
                            return line.Trim().Split(' ')[0];
                        }
                    }

                    return null;
                }

                bool agendaShown = false;
                // The non-short-circuit |= checks every line for the SO0000003 row and keeps
                // agendaShown true once it has been seen. As a result, a {menu} line only counts
                // after that row.
                var menu = NumberOf(line => (agendaShown |= line.Contains("| SO0000003 |")) && line.EndsWith("{menu}"));
                host.StandardInput.Write(string.Join("\n", "tap " + menu, "wait (SignOut)", ""));
                host.StandardInput.Flush();
                // Lines starting with ">" are passed over, so only an unmarked line ending in
                // (SignOut) gives the number.
                var signOut = NumberOf(line => !line.StartsWith(">") && line.EndsWith("(SignOut)"));
                // After signing out, 5 is tapped, which the second start shows as the AutoLogin
                // switch. Then 1234 logs in again and the agenda row is awaited before quitting.
                host.StandardInput.Write(string.Join("\n",
                    "tap " + signOut, "wait (Login)", "tap 5", "type 2 1234", "tap 3", "wait SO0000003", "quit", ""));
                // Closing standard input ends the command stream, so the host can finish and
                // ReadToEnd can return.
                host.StandardInput.Close();
                // The lines already consumed by NumberOf come first, then the rest of the output.
                // "\r" is dropped so the "\n"-based asserts hold with either line ending.
                screens = (shown + host.StandardOutput.ReadToEnd()).Replace("\r", "");
                // The host is given 120000 ms, two minutes, to exit.
                Assert.True(host.WaitForExit(120000), "the host did not end");
            }

            // The auto-login switched on after the sign-out is kept for the next start.
            using (var host = Process.Start(start))
            {
                // The second start gets nothing but quit, so its output is only the first screen
                // of the existing data folder.
                host.StandardInput.Write("quit\n");
                host.StandardInput.Close();
                // The AutoLogin label must be directly followed by its entry numbered 5 reading
                // "switch on".
                Assert.Contains("AutoLogin\n  5  switch on", host.StandardOutput.ReadToEnd().Replace("\r", ""));
                Assert.True(host.WaitForExit(120000), "the host did not end");
            }

            Assert.DoesNotContain("not shown", screens);
            // Both messages must appear as whole lines, with a newline before and after.
            Assert.Contains("\nValidationFieldCannotBeEmpty\n", screens);
            Assert.Contains("\nIncorrectProfilePassword\n", screens);
            // LastIndexOf picks the last agenda screen, the one after logging in again. If no
            // agenda appeared, the index is -1 and Substring throws.
            var agenda = screens.Substring(screens.LastIndexOf("== Agenda ==", StringComparison.Ordinal));
            Assert.Contains("| SO0000001 |", agenda);
            Assert.Contains("| SO0000002 |", agenda);
            Assert.Contains("| SO0000003 |", agenda);
        }
    }
}
