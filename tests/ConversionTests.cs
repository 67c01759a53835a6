/*
 * Runs the converter end to end through a launch script on a one-second 1280x720, 30 fps clip that
 * ffmpeg builds, then checks the result with ffprobe, the raw file bytes or the saved batch
 * command. The constructor sets the static folder to a fresh temporary directory, and Run starts
 * every process there, so each test works only on its own files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SimpleFFMPEG.Tests
{
    //Each test starts the built program as the README does, on a short clip, in a folder of its own:

    public class ConversionTests
    {
        /// <summary>
        /// Four levels up from the test binaries; stubs/run and the build output are found from
        /// here.
        /// </summary>
        static string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        static string folder;

        public ConversionTests()
        {
            // A GUID in "N" form gives a new folder name without hyphens for each test.
            folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The lavfi testsrc and sine sources with -t 1 give one second of video and audio;
            // ffmpeg shows no message boxes, so no keys are sent.
            Run("ffmpeg", "-v error -f lavfi -i testsrc=size=1280x720:rate=30 -f lavfi -i sine -t 1 in.avi", false);
        }

        //Start a process in the test's folder; press Return on the program's message boxes until it exits:

        static Process Run(string file, string arguments, bool pressReturn, bool readOutput = false)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = readOutput;
            info.RedirectStandardError = readOutput;
            Process process = Process.Start(info);
            // Allows up to 300 one-second waits, so a hung process fails the test after about five
            // minutes; each wait that times out sends Return when pressReturn is set.
            for (int second = 0; !process.WaitForExit(1000); second++)
            {
                Assert.True(second < 300, file + " did not finish");
                if (pressReturn)
                {
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
            }
            return process;
        }

        static Process Convert(string output, string preset, string fps, bool pressReturn = true)
        {
            // Each argument is quoted, so a name with a space or % stays one argument; output is
            // read only when no keys are pressed.
            return Run(Path.Combine(root, "stubs/run"), "in.avi \"" + output.Replace("\"", "\\\"") + "\" \"" + preset + "\" \"" + fps + "\"", pressReturn, !pressReturn);
        }

        static string Probe(string file)
        {
            // Compact output gives one line per stream, with fields split by "|", as the next test
            // matches.
            return Run("ffprobe", "-v error -show_entries stream=codec_name,width,height,r_frame_rate -of compact \"" + file + "\"", false, true).StandardOutput.ReadToEnd();
        }

        [Fact]
        public void TwoPassPresetWritesScaledH264WithAacAndKeepsPercentInName()
        {
            Convert("out 50%.mp4", "Quick Render 360p", "25");

            string streams = Probe("out 50%.mp4");
            // The 1280x720, 30 fps input becomes 640x360 at the 25 given as frame rate.
            Assert.Contains("codec_name=h264|width=640|height=360|r_frame_rate=25/1", streams);
            Assert.Contains("codec_name=aac", streams);
        }

        [Fact]
        public void Mp4BoxStepPutsMoovBeforeMdat()
        {
            Convert("stream.mp4", "Stream Render 360p", "25");

            //Walk the top-level boxes: a 4-byte big-endian size, then a 4-byte type:

            byte[] data = File.ReadAllBytes(Path.Combine(folder, "stream.mp4"));
            string boxes = "";
            // Steps on by each box's size; bytes 00 00 00 20 give 32.
            for (long at = 0; at + 8 <= data.Length; at += (long)((uint)data[at] << 24 | (uint)data[at + 1] << 16 | (uint)data[at + 2] << 8 | data[at + 3]))
            {
                boxes += System.Text.Encoding.ASCII.GetString(data, (int)at + 4, 4) + " ";
            }
            Assert.Matches("moov .*mdat", boxes);
        }

        [Fact]
        public void BothPassesOfYoutubePresetUseOneBitrate()
        {
            Convert("youtube.mp4", "Stream HD 720p (Youtube Ready)", "25");

            // The last conversion's batch file joins both passes with '&'.
            string[] passes = File.ReadAllText(Path.Combine(root, "src/bin/Debug/net48/bin/temp/tmp_command.bat")).Split('&');
            Assert.Equal(2, passes.Length);
            foreach (string option in new[] { "-b", "-bt" })
            {
                // Groups[1] is empty when the option is absent, which the next assert rejects.
                string first = Regex.Match(passes[0], " " + option + " (\\S+)").Groups[1].Value;
                Assert.NotEqual("", first);
                Assert.Equal(first, Regex.Match(passes[1], " " + option + " (\\S+)").Groups[1].Value);
            }
            Assert.Contains("codec_name=h264", Probe("youtube.mp4"));
        }

        [Fact]
        public void ConversionThatFailsIsNotReportedAsCompleted()
        {
            // Without input the conversion must end with a nonzero exit code.
            File.Delete(Path.Combine(folder, "in.avi"));

            Assert.NotEqual(0, Convert("out.mp4", "Quick Render 360p", "25").ExitCode);
        }

        [Theory]
        [InlineData("out\".mp4", "25")]
        [InlineData("out.mp4", "25&x")]
        public void QuoteInOutputOrShellOperatorInFrameRateIsRefusedBeforeAnyMessage(string output, string fps)
        {
            Process process = Convert(output, "Quick Render 360p", fps, false);

            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("Invalid character in file name or frame rate", process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd());
            // Only in.avi remains, so no output was started.
            Assert.Equal(new[] { "in.avi" }, Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName));
        }
    }
}
