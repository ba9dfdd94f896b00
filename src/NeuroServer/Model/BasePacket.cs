/*
 * Defines plain data shapes for packets exchanged by the server, with no logic of their own.
 * BasePacket holds a command number, and DataPacket<DataType> adds a payload that can be any of
 * the other classes here. AvailableDevices, Operation and ConnectToDevice inherit ErrorCode from
 * PacketWithError. ConnectToDevice nests StreamNames, Electrodes and DeviceInfo to describe a
 * connected device.
 */
using System.Collections.Generic;

namespace NeuroServer.Model
{
    /// <summary>
    /// base for all packets sent by neuroServer.
    /// </summary>
    public class BasePacket
    {
        public int Cmd { get; set; }
    }

    /// <summary>
    /// The payload type is open, so one Cmd value paired with, for example, a WindowPacket or a
    /// ThresholdsPacket forms a complete message.
    /// </summary>
    public class DataPacket<DataType> : BasePacket
    {
        public DataType Data { get; set; }
    }

    public class IntPacket
    {
        public int Value { get; set; }
    }

    public class StringPacket
    {
        public string Value { get; set; }
    }

    public class ThresholdsPacket
    {
        public int Accuracy { get; set; }
        public int Power { get; set; }
    }

    public class WindowPacket
    {
        public int Id { get; set; }
        public int Acc { get; set; }
        public int Pwr { get; set; }
        public int Aph { get; set; }

        public double RealAccuracy { get; set; }

        public double MuC3 { get; set; }
        public double MuC4 { get; set; }
    }

    public class DLPacket
    {
        /// <summary>
        /// List properties start as null, not empty, unless a sender assigns them.
        /// </summary>
        public List<double> C3Thresholds { get; set; }

        public List<double> C4Thresholds { get; set; }

        public List<double> AccuracyThresholds { get; set; }

        public List<double> PowerCoefficients { get; set; }

        public List<double> AccuracyCoefficients { get; set; }

        public double ThresholdAlpha { get; set; }

        public double PZMovMeanOpen { get; set; }

        public double PZMovMeanClosed { get; set; }

        public double PZStdDevOpen { get; set; }

        public double PZStdDevClosed { get; set; }
    }

    public class ThrPacket
    {
        /// <summary>
        /// Carries the same eight values as NSSettings in the emulator, but only the error field
        /// keeps snake_case naming. This class does not derive from PacketWithError.
        /// </summary>
        public int error_code { get; set; }

        public double MeanMuc3 { get; set; }

        public double StddevMuC3 { get; set; }

        public double MeanMuc4 { get; set; }

        public double StddevMuC4 { get; set; }

        public double MeanAccuracy { get; set; }

        public double StddevAccuracy { get; set; }

        public double MinAccuracy { get; set; }
  
    }

    /// <summary>
    /// Its base class is declared below, and declaration order does not matter in C#.
    /// </summary>
    public class AvailableDevices : PacketWithError {
        public List<string> Devices { get; set; }
    }

    public class PacketWithError
    {
        /// <summary>
        /// Error code. If zero, then there were no errors. 
        /// </summary>
        public int ErrorCode { get; set; }
    }
    public class DeviceInfo
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// Stored as a byte, so health values are limited to 0 through 255.
        /// </summary>
        public byte Health { get; set; }
    }

    public class Operation : PacketWithError
    {
        /// <summary>
        /// The operation code.
        /// </summary>
        public int OperationCode { get; set; }
    }

    public class StreamNames
    {
        public string EEG { get; set; }
        public string IMP { get; set; }
    }
    public class Electrodes
    {
        /// <summary>
        /// List of electrodes in EEG signal.
        /// </summary>
        public List<string> EEG { get; set; }
        /// <summary>
        /// List of electrodes in IMP signal.
        /// </summary>
        public List<string> IMP { get; set; }
    }
    public class ConnectToDevice : PacketWithError
    {
        public StreamNames StreamNames { get; set; }
        public Electrodes Electrodes { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
    }
}
