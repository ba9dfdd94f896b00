/*
 * Message kinds and outcome statuses; Log casts each Status value directly to a ConsoleColor.
 */
namespace Emulator.Model{

    public enum MessageType{

        Command =1,
        Info = 2,
        Error = 3,
        None = 4,
    }


    public enum Status
    {
        Good = 10,
        Bad = 12,
        Neitral = 15,
    }
    
}
