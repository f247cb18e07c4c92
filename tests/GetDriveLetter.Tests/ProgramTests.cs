/*
 * Runs the GetDriveLetter program in a child process against the stub WMI repository, then checks
 * its standard output and the file it appends to. Each run passes a device ID and a file name. It
 * expects one "ID|drive" line per drive found, with the ID echoed as given.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GetDriveLetter.Tests
{
    public class ProgramTests
    {
        // Program keeps its state in static lists, so each run is a process of its own.
        static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GetDriveLetter.dll"));
            foreach (string arg in args) { start.ArgumentList.Add(arg); }
            // The repository path is resolved from the test output directory, five levels up to
            // the folder that holds stubs.
            start.Environment["WMI_REPOSITORY"] = Path.GetFullPath("../../../../../stubs/machine.xml", AppContext.BaseDirectory);
            using Process process = Process.Start(start);
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void FindsTheDrivesBehindAVidPid()
        {
            Assert.Equal("VID_1234&PID_5678|F:\nVID_1234&PID_5678|E:\n", Run("VID_1234&PID_5678", "lookup.txt"));
            // A lower-case ID finds the same drives, and the echo keeps its case.
            Assert.Equal("vid_1234&pid_5678|F:\nvid_1234&pid_5678|E:\n", Run("vid_1234&pid_5678", "lookup.txt"));
        }

        [Fact]
        public void PrintsNothingWithoutBothArgumentsOrAMatchingHub()
        {
            Assert.Equal("", Run("VID_1234&PID_5678"));
            Assert.Equal("", Run(@"USB\VID_9999&PID_0001", "none.txt"));
        }

        [Fact]
        public void PrintsOnlyTheDriveWhoseDiskHoldsTheSerial()
        {
            // A serial narrows the result to one drive.
            Assert.Equal("USB\\VID_1234&PID_5678\\ABC|E:\n", Run(@"USB\VID_1234&PID_5678\ABC", "serial.txt"));
            Assert.Equal("usb\\vid_1234&pid_5678\\xyz|F:\n", Run(@"usb\vid_1234&pid_5678\xyz", "serial.txt"));
        }

        [Fact]
        public void AppendsThePrintedLinesToTheFileBesideTheExecutable()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "appended.txt");
            // Deleting first means the file holds only this test's two runs.
            File.Delete(file);
            string line = Run(@"USB\VID_1234&PID_5678\ABC", "appended.txt");
            Run(@"USB\VID_1234&PID_5678\ABC", "appended.txt");
            Assert.Equal(line + line, File.ReadAllText(file));
        }
    }
}
