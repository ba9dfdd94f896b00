/*
 * Holds a device number and a name; the parameterless constructor leaves Device at 0 and Name
 * null.
 */
using Newtonsoft.Json;

namespace NeuroServer.Model
{
    public class ConnectToDeviceRequest
    {
       public int Device { get; set; } 
        public string Name { get; set; }
        
        public ConnectToDeviceRequest()
        {

        }
    }
}
