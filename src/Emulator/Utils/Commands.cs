/*
 * Serves command lines one at a time from cmds.txt in the working directory, writing a built-in
 * default set there first when the file is missing. A single counter holds the index of the last
 * line returned. ReadLine advances it and wraps to the start, while Pause, CounterToPrev and
 * CounterToLine move it so the next ReadLine lands elsewhere. Lines form blocks that each end in a
 * stop line.
 */
using System.IO;

namespace Emulator.Utils {
    /// <summary>
    /// Efekt sterowania
    /// </summary>
    public class Commands {
        private string[] commands;
        private int command_cnt = -1;

        public Commands(string path) {
            if(File.Exists("cmds.txt")) commands = File.ReadAllLines("cmds.txt");
            else {
                commands = CreateDefaultFile();
            }
        }

        private string[] CreateDefaultFile() {
            string[] commands = {
                //0
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:3,2,0,0.1,0.2,0.3",
                "kick:3,2,0,0.1,0.2,0.3",
                "kick:4,3,0,0.1,0.2,0.3",
                "kick:4,4,0,0.1,0.2,0.3",
                "kick:5,4,0,0.1,0.2,0.3",
                "stop",
                //9
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,3,0,0.1,0.2,0.3",
                "kick:2,4,0,0.1,0.2,0.3",
                "kick:2,4,0,0.1,0.2,0.3",
                "stop",
                //18
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:3,2,0,0.1,0.2,0.3",
                "kick:3,2,0,0.1,0.2,0.3",
                "kick:4,2,0,0.1,0.2,0.3",
                "kick:4,2,0,0.1,0.2,0.3",
                "kick:5,2,0,0.1,0.2,0.3",
                "stop",
                //27
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "stop",
                //36
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,1,0.1,0.2,0.3",
                "kick:2,2,1,0.1,0.2,0.3",
                "kick:2,2,2,0.1,0.2,0.3",
                "stop",
                //42
                "kick:1,1,0,0.1,0.2,0.3",
                "kick:2,1,0,0.1,0.2,0.3",
                "kick:2,2,0,0.1,0.2,0.3",
                "kick:2,2,1,0.1,0.2,0.3",
                "kick:2,2,1,0.1,0.2,0.3",
                "kick:3,3,0,0.1,0.2,0.3",
                "kick:4,4,0,0.1,0.2,0.3",
                "kick:5,4,0,0.1,0.2,0.3",
                "stop",
            };
            // Only reached when the file is absent, so later runs read these lines back instead.
            File.WriteAllLines("cmds.txt", commands);
            return commands;
        }

        public string ReadLine(){
            if(command_cnt >= commands.Length - 1 || command_cnt < - 1)
                command_cnt = -1;
            command_cnt ++;
            return commands[command_cnt];
        }
        
        public void Reset() {
            command_cnt = -1;
        }

        /// <summary>
        /// Moves forward from the last line returned until it reaches a line starting with "stop"
        /// and leaves the counter there, so the next ReadLine returns the line after it. Each line
        /// must be at least four characters long, or Substring throws. Running past the end sets
        /// the counter back to -1.
        /// </summary>
        public void Pause() {
            while(true){
                if(command_cnt >= commands.Length){
                    command_cnt = -1;
                    break;
                }
                string line = commands[command_cnt];
                string _command = line.Substring(0, 4);
                if(_command == "stop"){
                    break;
                }
                command_cnt ++;
            }
        }

        public void CounterToPrev(){
            command_cnt -=2 ;
        }

        public void CounterToLine(int line){
            command_cnt = line;
        }
        /// <summary>
        /// Returns -1 before the first read or after Reset.
        /// </summary>
        public int GetCounter() {
            return command_cnt;
        }
    }
}
