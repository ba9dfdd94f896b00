/*
 * Carries a single integer data integrity state, which stays 0 until assigned.
 */
namespace NeuroServer.Model
{
   public class DataIntegrityResponceModel
    {

        public int DataIntegrityState { get; set; }
        public DataIntegrityResponceModel()
        {

        }
    }
}
