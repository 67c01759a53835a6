/*
 * Builds a Windows batch file that runs a preset-specific chain of ffmpeg commands, plus an MP4Box
 * step for two presets, and then runs that file through cmd and waits for it. A caller sets the
 * public inputFile and outputFile fields and then calls start with a preset name and a frame rate.
 * start fills in the tool paths, and compileCMD checks the inputs, builds the text, writes the
 * batch file and swaps commandLine for the quoted batch path. convert hands that path to
 * executeCMD. All state lives in shared static fields, so a later call overwrites the values of an
 * earlier one.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using SimpleFFMPEG.Properties;

namespace SimpleFFMPEG
{
    class FFMPEG
    {
        //Declare global variables:

        public static string inputFile, outputFile, outputFPS, commandLine;
        /// <summary>
        /// These are set only by start, from the preset name and the executable's folder.
        /// </summary>
        private static string preset, workingPath, ffmpegPath, ffmpegPresetPath, mp4boxPath;

        //Start conversion procedure:

        public static void start(string presetSelected, string fps)
        {
            //Initialize application path variables

            preset                      = presetSelected;
            // The frame rate is placed unquoted after -r in every command, which is why compileCMD
            // checks it against a wider set of characters.
            outputFPS                   = fps;
            // Application.StartupPath is the folder holding the running executable, so ffmpeg, its
            // presets and MP4Box are all looked for under its bin subfolder.
            workingPath     = Application.StartupPath;
            ffmpegPath      = workingPath + @"\bin\ffmpeg.exe";
            ffmpegPresetPath = workingPath + @"\bin\ffpresets";
            mp4boxPath      = workingPath + @"\bin\MP4Box.exe";
            
            //Compile converter command line text:

            compileCMD();
            
            //Convert file:

            MessageBox.Show("This may take some time, be patient!");
            // MessageBox.Show is modal, so the conversion starts only after the user closes the
            // notice, and convert then blocks until the batch ends.
            convert ();
        }

        //Compile converter command line text:

        private static void compileCMD ()
        {
            // File names sit inside double quotes in the batch, so only a quote or a line break
            // can end them. The unquoted frame rate must also be free of the cmd operators & | < >
            // ^ and parentheses. A null value passes these checks.
            checkCommandText(inputFile, "\"\r\n");
            checkCommandText(outputFile, "\"\r\n");
            checkCommandText(outputFPS, "\"&|<>^()\r\n");

        	//All the presest commands

            switch (preset)
            {
                // Each preset is a two-pass encode. Pass 1 has no audio and writes to NUL with -y,
                // only to gather statistics, and pass 2 reads them to encode video and 128k stereo
                // audio into outputFile. The case names differ mainly in bitrate, for example
                // 7000k here and 6000k in the next case.
                case "Braviren HD 720p (Big)":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " + 
                        "-b 7000k -bt 7000k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    // The & operator in cmd runs the next command whatever the previous one
                    // returned, so pass 2 starts even if pass 1 failed.
                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " + 
                        "-bf 16 -vcodec libx264 -pass 2 " + 
                        "-acodec libfaac -ab 128k -ac 2 " + 
                        "-bt 7000k -b 7000k -r " + outputFPS + " -threads 0 " + 
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-hq.ffpreset\" " +
                        "\"" + outputFile + "\"";
                    break;

                case "Extreme+ HD 720p":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " + 
                        "-b 6000k -bt 6000k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";
                    
                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " + 
                        "-bf 16 -vcodec libx264 -pass 2 " + 
                        "-acodec libfaac -ab 128k -ac 2 " + 
                        "-bt 6000k -b 6000k -r " + outputFPS + " -threads 0 " + 
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-hq.ffpreset\" " +
                        "\"" + outputFile + "\"";
                    break;

                case "Extreme HD 720p":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " +
                        "-b 5000k -bt 5000k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " + 
                        "-bf 16 -vcodec libx264 -pass 2 " + 
                        "-acodec libfaac -ab 128k -ac 2 " + 
                        "-bt 5000k -b 5000k -r " + outputFPS + " -threads 0 " + 
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-hq.ffpreset\" " + 
                        "\"" + outputFile + "\"";
                    break;

                // From this preset down, pass 2 uses the normal x264 preset file instead of the hq
                // one.
                case "Medium HD 720p":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " + 
                        "-b 3500k -bt 3500k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -vcodec libx264 -pass 2 " +
                        "-acodec libfaac -ab 128k -ac 2 " +
                        "-bt 3500k -b 3500k -r " + outputFPS + " -threads 0 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-normal.ffpreset\" " +
                        "\"" + outputFile + "\"";
                    break;

                // This preset and Stream Render 360p are the only ones that chain a third command
                // after the two passes.
                case "Stream HD 720p (MOOV at beginning)":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " +
                        "-b 2000k -bt 2000k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -vcodec libx264 -pass 2 " +
                        "-acodec libfaac -ab 128k -ac 2 " +
                        "-bt 2000k -b 2000k -r " + outputFPS + " -threads 0 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-normal.ffpreset\" " +
                        "\"" + outputFile + "\"";

                    commandLine += " & ";

                    // MP4Box -inter 500 re-interleaves the finished outputFile in place in 500 ms
                    // chunks, which is the step behind this case's "MOOV at beginning" label.
                    commandLine += "\"" + mp4boxPath + "\" -inter 500 " +
                        "\"" + outputFile + "\"";
                    break;

                case "Stream HD 720p (Youtube Ready)":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " +
                        "-b 2400k -bt 2400k -r " + outputFPS + " -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " + 
                        "-bf 16 -vcodec libx264 -pass 2 " + 
                        "-acodec libfaac -ab 128k -ac 2 " + 
                        "-bt 2400k -b 2400k -r " + outputFPS + " -threads 0 " + 
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-normal.ffpreset\" " + 
                        "\"" + outputFile + "\"";
                    break;

                // -s 640x360 scales the video in both passes, so the statistics from pass 1 match
                // the size encoded in pass 2.
                case "Quick Render 360p":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " +
                        "-b 1400k -bt 1400k -r " + outputFPS + " -s 640x360 -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " + 
                        "-bf 16 -vcodec libx264 -pass 2 " + 
                        "-acodec libfaac -ab 128k -ac 2 " + 
                        "-bt 1400k -b 1400k -r " + outputFPS + " -s 640x360 -threads 0 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-normal.ffpreset\" " +
                        "\"" + outputFile + "\"";
                    break;

                // This case matches Quick Render 360p command for command and then adds the MP4Box
                // step.
                case "Stream Render 360p":
                    commandLine = "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -pass 1 -vcodec libx264 " + 
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-fastfirstpass.ffpreset\" " + 
                        "-b 1400k -bt 1400k -r " + outputFPS + " -s 640x360 -threads 0 -f mp4 " +
                        "-y NUL";

                    commandLine += " & ";

                    commandLine +=  "\"" + ffmpegPath + "\" -i \"" + inputFile + "\" " +
                        "-bf 16 -vcodec libx264 -pass 2 " +
                        "-acodec libfaac -ab 128k -ac 2 " +
                        "-bt 1400k -b 1400k -r " + outputFPS + " -s 640x360 -threads 0 " +
                        "-vpre \"" + ffmpegPresetPath + "\\libx264-normal.ffpreset\" " +
                        "\"" + outputFile + "\"";

                    commandLine += " & ";

                    commandLine += "\"" + mp4boxPath + "\" -inter 500 " +
                        "\"" + outputFile + "\"";
                    break;
            }

            // The switch has no default, so an unmatched preset leaves commandLine as it was
            // before. StreamWriter replaces any earlier file at this path and throws if the
            // bin\temp folder does not exist.
            StreamWriter outWrite = new StreamWriter(workingPath + @"\bin\temp\tmp_command.bat");
            // Batch files expand percent signs, so each % is doubled to keep it literal. For
            // example, a file named 50%.mp4 is written as 50%%.mp4 and cmd runs it as 50%.mp4. A
            // null commandLine writes an empty line.
            outWrite.WriteLine(commandLine == null ? null : commandLine.Replace("%", "%%"));
            outWrite.Close();
            // From here on, commandLine holds the quoted path of the batch file, which is what
            // convert passes to cmd.
            commandLine = "\"" + workingPath + @"\bin\temp\tmp_command.bat" + "\"";
        }

        //Reject characters that would end a quoted or unquoted batch argument:

        private static void checkCommandText(string value, string specialChars)
        {
            // IndexOfAny returns -1 when none of the listed characters occur, so only a value that
            // contains one of them is rejected.
            if (value != null && value.IndexOfAny(specialChars.ToCharArray()) >= 0)
            {
                throw new ArgumentException("Invalid character in file name or frame rate: " + value);
            }
        }

        //Convert file through execution procedure:

        private static void convert() 
        {
            // This relies on compileCMD having run first, so that commandLine is the batch path
            // and not the raw command text.
            executeCMD(commandLine);
        }

        //Execute third party software from ffmpeg

        private static void executeCMD(string Command)
        {
            // /C makes cmd exit when the batch ends. WaitForExit blocks the calling thread until
            // every pass is done, so the completion message appears only after the last step, and
            // only if that step succeeded.
            ProcessStartInfo ProcessInfo = new ProcessStartInfo("cmd","/C " + Command);
            // Keeping the console window visible lets the user watch ffmpeg's progress during the
            // long encode.
            ProcessInfo.CreateNoWindow = false;
            ProcessInfo.UseShellExecute = false;

            Process process = Process.Start(ProcessInfo);
            process.WaitForExit();
            // The exit code is read before Close, which releases the process handle that ExitCode
            // needs. It is the batch's final result, so with & chaining it reflects the last
            // command run.
            int exitCode = process.ExitCode;
            process.Close();
            if (exitCode != 0)
            {
                // The exception skips the completion message and propagates out through convert
                // and start to their caller.
                throw new Exception("Conversion failed with exit code " + exitCode);
            }
            MessageBox.Show("Completed conversion!");
        }
    }
}
