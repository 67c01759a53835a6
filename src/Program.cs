using System;

namespace SimpleFFMPEG
{
    static class Program
    {
        //Start: input file, output file, preset name, frame rate:

        [STAThread]
        static void Main(string[] args)
        {
            FFMPEG.inputFile = args[0];
            FFMPEG.outputFile = args[1];
            FFMPEG.start(args[2], args[3]);
        }
    }
}
