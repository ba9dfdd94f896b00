/*
 * Holds an error code, the means and standard deviations for muC3, muC4 and accuracy, and a
 * minimum accuracy, all as plain settable properties.
 */
namespace Emulator.Logic
{
  public class NSSettings
  {
        public int error_code { get; set; }

        public double mean_muc3 { get; set; }
        public double stddev_muC3 { get; set; }

        public double mean_muc4 { get; set; }  
        public double stddev_muC4 { get; set; }

        public double mean_accuracy { get; set; }
        public double stddev_accuracy { get; set; }
        public double min_accuracy { get; set; }
  }
}
