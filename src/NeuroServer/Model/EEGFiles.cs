/*
 * Models EEG recordings and their metadata for JSON serialization with Newtonsoft.Json.
 * EggFilesPacket pairs a metadata object of a parameter type with EegFilesInfo, and
 * BaselineEegMetadata and GameEegMetadata both extend EegMetadata. JsonProperty attributes fix the
 * JSON key names, so renaming a C# property leaves the serialized keys unchanged. Properties
 * without the attribute, such as UserId, serialize under their C# names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NeuroServer.Model
{
    public class EegFilesInfo
    {
        public string Rawfile { get; set; }
        public string Metafile { get; set; }
        public bool IsSentToCloud { get; set; }
        public bool FilesUploadedToCloud { get; set; }
  }

    /// <summary>
    /// Holds a sample matrix as one flat float array, with its shape kept in Rows and Cols. The
    /// class does not check that Data has Rows times Cols entries.
    /// </summary>
    public class RawData
    {
        [JsonProperty("cols")]
        public int Cols { get; set; }

        [JsonProperty("data")]
        public float[] Data { get; set; }

        [JsonProperty("rows")]
        public int Rows { get; set; }
    }

    public class BaselineRawModel
    {
        public RawData BaselineOpen { get; set; }
        public RawData BaselineClose { get; set; }
    }

    /// <summary>
    /// Packet with the metadata and the files info of an EEG recording.
    /// </summary>
    public class EggFilesPacket<Type>
    {
        /// <summary>
        /// Inside this class, Type names the generic parameter, which hides System.Type imported
        /// above.
        /// </summary>
        [JsonProperty("Meta")]
        public Type Meta { get; set; }

        [JsonProperty("Filesinfo")]
        public EegFilesInfo Filesinfo { get; set; }
    }

    public class EegMetadata
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("sessionCode")]
        public string SessionCode { get; set; }

        public string UserId { get; set; }

        [JsonProperty("eegDeviceName")]
        public string EegDeviceName { get; set; }
    }

    /// <summary>
    /// Metadata class of the baseline EEG file.
    /// </summary>
    public class BaselineEegMetadata : EegMetadata
    {
        [JsonProperty("sampleRate")]
        public double SampleRate { get; set; }

        /// <summary>
        /// Of the opened-state series, only alpha has a closed-state counterpart, so AlphaClosed is
        /// the only series recorded for the closed state.
        /// </summary>
        [JsonProperty("bl_duration_opened")]
        public int BlDurationOpened { get; set; }

        [JsonProperty("muC3_opened")]
        public double[] MuC3Opened { get; set; }

        [JsonProperty("muC4_opened")]
        public double[] MuC4Opened { get; set; }

        [JsonProperty("accuracy_opened")]
        public double[] AccuracyOpened { get; set; }

        [JsonProperty("alpha_opened")]
        public double[] AlphaOpened { get; set; }

        [JsonProperty("bl_duration_closed")]
        public int BlDurationClosed { get; set; }

        [JsonProperty("alpha_closed")]
        public double[] AlphaClosed { get; set; }
    }
    
    /// <summary>
    /// Metadata class of the game EEG file.
    /// </summary>
    public class GameEegMetadata : EegMetadata
    {
        [JsonProperty("baselineMetadataKey")]
        public string BaselineMetadataKey { get; set; }

        [JsonProperty("sampleRate")]
        public double SampleRate { get; set; }

        /// <summary>
        /// Maw is unsigned, so negative values cannot be stored.
        /// </summary>
        [JsonProperty("maw")]
        public uint Maw { get; set; }

        [JsonProperty("thresholdAcc")]
        public double ThresholdAcc { get; set; }

        [JsonProperty("thresholdAccRatio")]
        public float ThresholdAccRatio { get; set; }

        [JsonProperty("thresholdAlpha")]
        public double ThresholdAlpha { get; set; }

        /// <summary>
        /// The JSON key and the property name differ here: thresholdPowC3 serializes from
        /// ThresholdC3, and the same holds for C4 and the power ratio.
        /// </summary>
        [JsonProperty("thresholdPowC3")]
        public double ThresholdC3 { get; set; }

        [JsonProperty("thresholdPowC4")]
        public double ThresholdC4 { get; set; }

        [JsonProperty("thresholdPowRatio")]
        public float ThresholdPowerRatio { get; set; }

        [JsonProperty("windowShiftSec")]
        public float WindowShiftSec { get; set; }

        [JsonProperty("windowWidthSec")]
        public float WindowWidthSec { get; set; }

        [JsonProperty("muC3")]
        public double[] MuC3 { get; set; }

        [JsonProperty("muC4")]
        public double[] MuC4 { get; set; }

        [JsonProperty("accuracy")]
        public double[] Accuracy { get; set; }

        [JsonProperty("alpha")]
        public double[] Alpha { get; set; }

        /// <summary>
        /// Results, Marks and AlphaMatrix serialize as arrays of arrays. Their rows may differ in
        /// length, since each row is a separate array.
        /// </summary>
        [JsonProperty("Results")]
        public List<int[]> Results { get; set; }

        [JsonProperty("Marks")]
        public List<int[]> Marks { get; set; }

        [JsonProperty("alpha_matrix")]
        public List<double[]> AlphaMatrix { get; set; }
  }
}
