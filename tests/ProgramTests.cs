/*
 * Runs the built program end to end as a child process, in a fresh folder with a cached coin and
 * an API address where nothing answers. A background reader collects output lines under a lock,
 * and Prints polls them. The test drives the console through standard input, then starts a second
 * node of the same coin to check that the program's peers reach it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace MyCoinServer.Tests
{
    public class ProgramTests
    {
        static readonly string Peer = "enode://" + new string('c', 128) + "@127.0.0.1:3906";

        // Program.Main in a folder of its own, with a cached coin of one peer and no API answering.
        static Process StartProgram(StringBuilder output)
        {
            string folder = Path.GetFullPath("program");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "response.json"), "{\"id\":\"1\",\"name\":\"Example Coin\",\"abbreviation\":\"EXC\",\"difficulty\":400,"
                + "\"peers\":[{\"attributes\":{\"enode\":\"" + new string('c', 128) + "@127.0.0.1\",\"port\":3906}}]}");
            File.WriteAllText(Path.Combine(folder, "ServerConfig.json"), "{\"APIAddress\":\"http://127.0.0.1:3919/api/coins/\"}");

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MyCoinServer.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process program = Process.Start(start);
            program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            program.BeginOutputReadLine();
            return program;
        }

        static bool Prints(StringBuilder output, string text)
        {
            // Checks up to 100 times, 200 ms apart, about 20 seconds; the sleep runs in the loop's
            // step, after each miss.
            for (int i = 0; i < 100; i++, Thread.Sleep(200))
                lock (output)
                    if (output.ToString().Contains(text))
                        return true;
            return false;
        }

        [Fact]
        public void ConsoleAnswersAndTheCenterHandsTheNodesPeersToAnotherNode()
        {
            var output = new StringBuilder();
            Process program = StartProgram(output);
            try
            {
                Assert.True(Prints(output, "Successfully connected"));
                program.StandardInput.WriteLine();
                program.StandardInput.WriteLine("admin.peers");
                Assert.True(Prints(output, Peer));
                program.StandardInput.WriteLine("admn.peers");
                Assert.True(Prints(output, "ReferenceError: admn.peers is not defined"));

                // A second node of the coin checks in on 3908 and gets the program's peers.
                Coin other = Node.Start("EXC");
                // Polls, because the peers reach the new node in the background after it starts.
                Assert.True(Node.Answers(other, "admin.peers", Peer));

                program.StandardInput.WriteLine("exit");
                Assert.True(program.WaitForExit(10000));
            }
            finally
            {
                // Kill(true) ends the whole process tree, so nodes the program started go too,
                // even when an assert fails.
                program.Kill(true);
            }
        }
    }
}
